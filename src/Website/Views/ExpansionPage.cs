/*
 * Serves the expansion slot report as a raw JSON body. GenerateRaw checks the request method, then
 * calls GetExpansionStatus, which fills an ExpansionStatus object slot by slot from the card
 * manager and the configuration and serializes it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using Solrovia.Peripheral.Hal;
using Solrovia.Peripheral.Common.Configuration;
using CodeBetter.Json;
using Solrovia.Peripheral.Website.Views.Json;
using Solrovia.Peripheral.WebServer;

namespace Solrovia.Peripheral.Website.Views
{
    /// <summary>
    /// Returns the state of the four expansion slots as JSON; any method other than GET gets 400.
    /// </summary>
    internal class ExpansionPage:StrongTypedViewBase
    {
        public ExpansionPage(string viewName, HttpServerMethod requestMethod, string requestUrl, byte[] postBody, HttpHeader[] requestHeaders, RequestParameter[] requestGet, RequestParameter[] requestPost, ref SessionData session)
            : base(viewName, requestMethod, requestUrl, postBody, requestHeaders, requestGet, requestPost,ref session)
        {
            // Setting this makes the server send GenerateRaw's bytes alone, so the empty string
            // from Generate is never merged into a page.
            CustomResponseBody=true;
        }
        public override string Generate(ref int statusCode, ref HttpHeader[] responseAdditionalHeaders, ref List<string> additionalHeads)
        {
            return String.Empty;
        }

        public override byte[] GenerateRaw(ref int statusCode, ref HttpHeader[] responseAdditionalHeaders, ref List<string> additionalHeads)
        {
            // The status starts as 400 with an empty body and becomes 200 only on the GET branch.
            statusCode=(int)HttpStatusCode.BadRequest;
            Byte[] response=new Byte[0];
            if(requestMethod == HttpServerMethod.Get)
            {
                response=Encoding.UTF8.GetBytes(GetExpansionStatus());
                statusCode=(int)HttpStatusCode.OK;
            }
            return response;
        }


        private static String GetExpansionStatus()
        {

            ExpansionStatus expansionStatus=new ExpansionStatus();

            // Slots are 0 to 3 here, but the configured expansions are read at i + 1, so the
            // configuration list is 1-based.
            for(Int32 i=0;i<ExpansionCardManager.SlotCount;i++)
            {
                // A slot with no card present keeps the "None"/"N/A" defaults for its current
                // fields.
                expansionStatus.Card[i].ConfiguredType="None";

                ExpansionCardBase currentExpansion=ExpansionCardManager.Instance.GetExpansionCard(i);

                if(currentExpansion!=null)
                {
                    expansionStatus.Card[i].CurrentType=currentExpansion.Type.ToString();
                    expansionStatus.Card[i].CurrentStatus=currentExpansion.Status.ToString();
                    expansionStatus.Card[i].CurrentVersion=currentExpansion.Version.ToString();
                }

                // This runs on every pass, whether or not a card is present, so it always replaces
                // the "None" set at the top of the loop.
                expansionStatus.Card[i].ConfiguredType=ConfigurationManager.Instance.Expansions[i+1].Type.ToString();
            }

            // Converter.Serialize turns the filled object into the JSON text that GenerateRaw
            // encodes as UTF-8.
            return Converter.Serialize(expansionStatus);
        }
    }
}
