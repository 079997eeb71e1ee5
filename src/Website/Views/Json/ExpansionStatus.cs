/*
 * JSON shape for the status of four expansion card slots, each with configured and current type,
 * version and status text. A new ExpansionStatus fills every slot with placeholder text, "None"
 * for the types and "N/A" for status and version, so none of the four entries is null when it is
 * serialized.
 */
using System;

namespace Solrovia.Peripheral.Website.Views.Json
{
    public class ExpansionCard
    {
        public String CurrentType;
        public String CurrentVersion;
        public String CurrentStatus;
        public String ConfiguredType;
    }

    public class ExpansionStatus
    {
        /// <summary>
        /// Fixed at four slots; the constructor fills indexes 0 to 3.
        /// </summary>
        public ExpansionCard[] Card = new ExpansionCard[4];

        public ExpansionStatus()
        {
            Card[0] = new ExpansionCard();
            Card[0].ConfiguredType = "None";
            Card[0].CurrentType = "None";
            Card[0].CurrentStatus = "N/A";
            Card[0].CurrentVersion = "N/A";
            Card[1] = new ExpansionCard();
            Card[1].ConfiguredType = "None";
            Card[1].CurrentType = "None";
            Card[1].CurrentStatus = "N/A";
            Card[1].CurrentVersion = "N/A";
            Card[2] = new ExpansionCard();
            Card[2].ConfiguredType = "None";
            Card[2].CurrentType = "None";
            Card[2].CurrentStatus = "N/A";
            Card[2].CurrentVersion = "N/A";
            Card[3] = new ExpansionCard();
            Card[3].ConfiguredType = "None";
            Card[3].CurrentType = "None";
            Card[3].CurrentStatus = "N/A";
            Card[3].CurrentVersion = "N/A";
        }
    }
}
