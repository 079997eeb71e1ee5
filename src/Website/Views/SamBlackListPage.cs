/*
 * Serves the SAM blacklist as JSON over HTTP. A GET reads the blacklist from the shared
 * ConfigurationManager instance and returns it as items of serial number and counter value. A POST
 * parses such a list from the request body, hands it to SamBlackListApply as a configuration
 * change and echoes the stored list back. GenerateRaw picks the branch by request method and sets
 * the status code.
 */
using System;
using Solrovia.Peripheral.WebServer;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CodeBetter.Json;
using Solrovia.Peripheral.Common;
using Solrovia.Peripheral.Common.Utils;
using Solrovia.Peripheral.Website.Views.Json;
using System.IO;
using Solrovia.Peripheral.Common.Configuration;

namespace Solrovia.Peripheral.Website.Views
{
    class SamBlackListPage : StrongTypedViewBase
    {
        public SamBlackListPage(string viewName, HttpServerMethod requestMethod, string requestUrl, byte[] postBody,
                                   HttpHeader[] requestHeaders, RequestParameter[] requestGet,
                                   RequestParameter[] requestPost,
                                   ref SessionData session)
            : base(viewName, requestMethod, requestUrl, postBody, requestHeaders,
                   requestGet, requestPost, ref session)
        {
            // Use the GenerateRaw() method of this generatern
            CustomResponseBody = true;
		}

        public override string Generate(
			ref int statusCode,
			ref HttpHeader[] responseAdditionalHeaders,
			ref List<string> additionalHeads)
		{
			// As this is an AJAX method, we dont want any headers returned
            return string.Empty;
		}

        public override byte[] GenerateRaw(ref int statusCode, ref HttpHeader[] responseAdditionalHeaders, ref  List<string> additionalHeads)
        {
            /* Default status to error */
            statusCode = 400;
            // Any method other than GET or POST falls through both branches and gets this empty
            // body with status 400.
            byte[] retVal = new byte[0];
            /* Handle get */
            if (this.requestMethod == HttpServerMethod.Get)
            {
                // The GET branch sets 200 unconditionally; only the POST outcome decides its
                // status.
                retVal = Encoding.UTF8.GetBytes(GetSamBlackList());
                statusCode = 200;
            }
            /* Handle post */
            else if (requestMethod == HttpServerMethod.Post)
            {
                retVal = Encoding.UTF8.GetBytes(SetSamBlackList());
                // An empty answer is a list that could not be read; the status stays an error.
                if (retVal.Length > 0)
                    statusCode = 200;
            }
            return retVal;
        }

        private string GetSamBlackList()
        {
            
            List<JsonSamBlackListItem> respItems = new List<JsonSamBlackListItem>();

            // Each configured item maps to one JSON item in the same order, so an empty
            // configuration gives an Items array of length zero.
            foreach (SamBlackListItem item in ConfigurationManager.Instance.SamBlackList)
			{
                respItems.Add(new JsonSamBlackListItem(item.SerialNumber, item.CounterValue));
			}
            
            JsonSamBlackList response = new JsonSamBlackList() { Items = respItems.ToArray() };           

            return Converter.Serialize(response); 
        }

        private string SetSamBlackList()
        {

            
            try
            {
                // A parse failure, a missing Items array or a failure while applying lands in the
                // catch below, is logged, and ends as an empty string, which GenerateRaw answers
                // with status 400.
                JsonSamBlackList list = Converter.Deserialize<JsonSamBlackList>(new
                MemoryStream(postBody));
                List<SamBlackListItem> cfgSamBlackList = new List<SamBlackListItem>();

                foreach (JsonSamBlackListItem item in list.Items.ToList())
                {
                    cfgSamBlackList.Add(new SamBlackListItem((uint)item.SerialNumber, (uint)item.CounterValue));
                }

                // Exactly one entry with serial number 0 and counter value 0 is stored as an empty
                // list; [{0,0}] clears the blacklist, while [{0,0},{5,3}] keeps both entries.
                if (cfgSamBlackList.Count == 1 && cfgSamBlackList[0].SerialNumber == 0 && cfgSamBlackList[0].CounterValue == 0)
                    cfgSamBlackList.Clear();

                // Keep a list of changes
                Dictionary<ConfigurationItem, object> newConfigItems =
                    new Dictionary<ConfigurationItem, object>();
                {
                    newConfigItems.Add(ConfigurationItem.SamBlackList, cfgSamBlackList);
                }

                // Apply changes to device
                if (newConfigItems.Count > 0)
                {

                    SamBlackListApply apply = new SamBlackListApply();
                    apply.ConfigurationItems = newConfigItems;
                    // Apply runs before the response is built, so a throw here means the reply
                    // reports an error instead of the list.
                    apply.Apply(1000);
                }
                // The reply is the list as stored after the single-zero rule, serialized from the
                // configuration type rather than the JSON type.
                return (Converter.Serialize(cfgSamBlackList));
            }
            catch (Exception ex)
            {
                Logger.LogErrorMessage(LoggerClassPrefixes.HttpSamBlackLists,
                   () => ex.Message);
            }
            // Reached only after an exception, so GenerateRaw leaves the status at 400.
            return "";
        }

    }
}
