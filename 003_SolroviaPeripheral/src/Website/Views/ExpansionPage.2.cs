using System;
using System.Collections.Generic;
using System.Text;
using Solrovia.Peripheral.WebServer;

using Solrovia.Peripheral.Hal;
using Solrovia.Peripheral.Common.Configuration;
using CodeBetter.Json;

using Solrovia.Peripheral.Website.Views.Json;

namespace Solrovia.Peripheral.Website.Views
{
    /// <summary>
    /// Returns the detected and configured type of each of the four expansion card slots as JSON.
    /// Non-GET requests get 400 with an empty body.
    /// </summary>
    internal class ExpansionPage : StrongTypedViewBase
    {
        public ExpansionPage(string viewName, HttpServerMethod requestMethod, string requestUrl, byte[] postBody, HttpHeader[] requestHeaders, RequestParameter[] requestGet, RequestParameter[] requestPost, ref SessionData session) :
            base(viewName, requestMethod, requestUrl, postBody, requestHeaders, requestGet, requestPost, ref session)
        {
            CustomResponseBody = true;
        }

        public override string Generate(ref int statusCode, ref HttpHeader[] responseAdditionalHeaders, ref List<string> additionalHeads)
        {
            return string.Empty;
        }

         public override byte[] GenerateRaw(ref int statusCode, ref HttpHeader[] responseAdditionalHeaders, ref List<string> additionalHeads)
        {
            statusCode = 400;
            byte[] content = new byte[0];

            if (requestMethod == HttpServerMethod.Get)
            {                
                content = Encoding.UTF8.GetBytes(GetExpansionStatus());
                statusCode = 200;
            }

            return content;
        }

         private static string GetExpansionStatus()
         {             
             ExpansionStatus result = new ExpansionStatus();
             // Card slots are 0 to 3 here, but the configuration's Expansions list is indexed 1 to
             // 4, hence cardIndex + 1 below.
             for (int cardIndex = 0; cardIndex < 4; cardIndex++)
             {
                 result.Card[cardIndex].ConfiguredType = "None";
                 ExpansionCardBase expansionCard = ExpansionCardManager.Instance.GetExpansionCard(cardIndex);
                 // Current type, status and version are left unset when the manager returns no
                 // card for a slot.
                 if (expansionCard != null)
                 {
                     result.Card[cardIndex].CurrentType = expansionCard.Type.ToString();
                     result.Card[cardIndex].CurrentStatus = expansionCard.Status.ToString();
                     result.Card[cardIndex].CurrentVersion = expansionCard.Version.ToString();
                 }

                 // This overwrites the "None" set above, so "None" only survives if this line is
                 // not reached.
                 result.Card[cardIndex].ConfiguredType = ConfigurationManager.Instance.Expansions[cardIndex + 1].Type.ToString();      
             }
            
             return CodeBetter.Json.Converter.Serialize(result);
         }
    }
}
