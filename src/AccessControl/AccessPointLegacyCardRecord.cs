/*
 * Holds three byte arrays for a card record, each behind a property whose setter turns null into
 * an empty array, so the getters never return null and a new record starts with three empty
 * arrays.
 */
namespace Solrovia.Peripheral.AccessControl
{
    public class AccessPointLegacyCardRecord
    {
        // Storage
        private byte[] code = new byte[0];
        private byte[] issue = new byte[0];
        private byte[] facility = new byte[0];

        // Construction
        public AccessPointLegacyCardRecord()
        {
        }

        // Properties
        public byte[] Code
        {
            get
            {
                return code;
            }
            set
            {
                // Null becomes a fresh empty array, so after setting null, Code.Length reads 0
                // instead of throwing.
                if (value == null)
                {
                    code = new byte[0];
                }
                else
                {
                    // The caller's array is stored by reference, not copied, so later edits to it
                    // show through Code.
                    code = value;
                }
            }
        }

        public byte[] Issue
        {
            get
            {
                return issue;
            }
            set
            {
                // Issue follows the same null-to-empty rule as Code.
                if (value == null)
                {
                    issue = new byte[0];
                }
                else
                {
                    issue = value;
                }
            }
        }

        public byte[] Facility
        {
            get
            {
                return facility;
            }
            set
            {
                // Facility follows the same null-to-empty rule as Code.
                if (value == null)
                {
                    facility = new byte[0];
                }
                else
                {
                    facility = value;
                }
            }
        }
    }
}
