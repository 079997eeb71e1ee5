using System;
using System.Text;
using Solrovia.Peripheral.Common;
using Solrovia.Peripheral.Hal;
using Solrovia.Peripheral.WebServer;
using Solrovia.Peripheral.Website.Views.Json;
using CodeBetter.Json;

namespace Solrovia.Peripheral.Website.Views
{
    // #pagestart#
    // ## Controller expansion
    //
    // Used to get the current status of the installed expansion cards.
    // <br/>
    // <div id="web_api_table_container">
    //
    // ### HTTP address
    //
    //     GET /Expansion
    //
    // ### Returns
    //
    //Field name                              |JSON type|   RAW type      |POST/GET|Description
    //--------------------------------------------|---------|-----------------|--------|-------------
    //Card                                        | Array   | BYTE            | GET | there are 2 cards
    //Card.ConfiguredType                         | String  | STRING          | GET | Card Type e.g. SA62
    //Card.CurrentType                            | String  | STRING          | GET | Current type of card being used (usage has to be set)
    //Card.CurrentStatus                          | String  | STRING          | GET | Current Status of card being used(currently used/not used)
    // </div>
    //
    // #pageend#
    class ExpansionPage : StrongTypedViewBase
    {
        public ExpansionPage(string viewName,
                             HttpServerMethod requestMethod,
                             string requestUrl,
                             byte[] postBody,
                             HttpHeader[] requestHeaders,
                             RequestParameter[] requestGet,
                             RequestParameter[] requestPost,
                             ref SessionData session)
            : base(viewName, requestMethod, requestUrl, postBody, requestHeaders, requestGet, requestPost, ref session)
        {
            this.CustomResponseBody = true;
        }

        public override string Generate(ref int statusCode, ref HttpHeader[] responseAdditionalHeaders, 
                                        ref System.Collections.Generic.List<string> additionalHeads)
        {
            return String.Empty;
        }

        public override byte[] GenerateRaw(ref int statusCode, ref HttpHeader[] responseAdditionalHeaders,
                                        ref System.Collections.Generic.List<string> additionalHeads)
        {
            statusCode = 400;
            byte[] body = new byte[0];

            if (this.requestMethod == HttpServerMethod.Get)
            {
                body = Encoding.UTF8.GetBytes(GetExpansionStatus());
                statusCode = 200;
            }
            return body;
        }

        /// <summary>
        /// Always reports two slots. A slot with no card keeps its current fields unset, but its
        /// configured type is still read from configuration.
        /// </summary>
        private static string GetExpansionStatus()
        {
            ExpansionStatus expansionStatus = new ExpansionStatus();
            // Defaults, replaced below for both slots by the type read from configuration.
            expansionStatus.Card[0].ConfiguredType = "None";
            expansionStatus.Card[1].ConfiguredType = "None";

            ExpansionCardBase cardbase = null;

            // Slot in expansion 0 for the current type
            cardbase = ExpansionCardManager.GetExpansionCard(0);
            if (cardbase != null)
            {
                expansionStatus.Card[0].CurrentType = cardbase.Type.ToString();
                expansionStatus.Card[0].CurrentStatus = cardbase.Status.ToString();
                expansionStatus.Card[0].CurrentVersion = cardbase.Version.ToString();
            }

            // Slot in expansion 0 for the configured in using old Solrovia Type
            int PowerSupplyType = 0;
            ConfigurationManager.GetConfiguration("ExpansionCard.0.Type", ref PowerSupplyType);
            // The stored number is turned into an ExpansionCardType name; a value with no named
            // member comes out as its digits.
            expansionStatus.Card[0].ConfiguredType = ((ExpansionCardType)Enum.Parse(typeof(ExpansionCardType), PowerSupplyType.ToString(), true)).ToString();


            // Slot in expansion 1 for the current type
            cardbase = ExpansionCardManager.GetExpansionCard(1);
            if (cardbase != null)
            {
                expansionStatus.Card[1].CurrentType = cardbase.Type.ToString();
                expansionStatus.Card[1].CurrentStatus = cardbase.Status.ToString();
                expansionStatus.Card[1].CurrentVersion = cardbase.Version.ToString();
            }

            // Slot in expansion 1 for the configured in using old Solrovia Type
            PowerSupplyType = 0;
            ConfigurationManager.GetConfiguration("ExpansionCard.1.Type", ref PowerSupplyType);
            expansionStatus.Card[1].ConfiguredType = ((ExpansionCardType)Enum.Parse(typeof(ExpansionCardType), PowerSupplyType.ToString(), true)).ToString();


            return CodeBetter.Json.Converter.Serialize(expansionStatus);
        }
    }
}
