using System;
using System.Collections.Generic;

using Solrovia.Peripheral.Common;
using Solrovia.Peripheral.Common.Configuration;

namespace Solrovia.Peripheral.Website.Views
{
    /// <summary>
    /// Writes a new card blacklist to the configuration after a delay, then saves the configuration
    /// file.
    /// </summary>
    public class SamBlackListApply
    {
        public Dictionary<ConfigurationItem, Object> ConfigurationItems;

        /// <summary>
        /// Each Apply has its own timer, so a second Apply before the first fires runs as well.
        /// </summary>
        private System.Threading.Timer timer;

        /// <summary>
        /// The numbers of the latest Apply and of this one. A list replaces the whole blacklist, so
        /// an Apply made before this one's timer fires supersedes it, whichever timer runs first.
        /// </summary>
        private static Int32 latestApply;
        private Int32 thisApply;

        public void Apply(Int32 delay)
        {
            if (ConfigurationItems == null)
                return;

            // A negative delay would make the Timer constructor throw, so it is clamped to fire at
            // once.
            if (delay < 0)
                delay = 0;

            // Period Infinite makes the timer fire only once; keeping it in a field stops it being
            // collected before it fires.
            thisApply = System.Threading.Interlocked.Increment(ref latestApply);
            timer = new System.Threading.Timer(new System.Threading.TimerCallback(requestConfigurationUpdate), null, delay, System.Threading.Timeout.Infinite);
        }

        private void requestConfigurationUpdate(object state)
        {
            if (thisApply != latestApply)
            {
                timer.Dispose();
                return;
            }

            // The changes are made inside the changer's scope, which closes before the file update
            // below.
            using (ConfigurationManager.ConfigurationChanger changer = ConfigurationManager.Instance.CreateConfigurationChanger())
            {
            foreach (ConfigurationItem item in ConfigurationItems.Keys)
            {
                switch (item)
                {
                    case ConfigurationItem.SamBlackList:
                        // The stored value must be a List<SamBlackListItem> or the cast throws on
                        // the timer thread.
                        ConfigurationManager.Instance.SamBlackList = (List<SamBlackListItem>)ConfigurationItems[item];
                        break;
                    default:
                        break;
                }
            }
            }

            ConfigurationManager.Instance.UpdateConfigFile(ConfigurationUpdateReason.Upload);
            timer.Dispose();
        }
    }
}
