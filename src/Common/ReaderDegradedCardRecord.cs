/*
 * Holds three byte-array fields of a card record, each starting empty and never left null. Setting
 * any property to null stores a fresh empty array, while any other array is stored by reference,
 * so later changes the caller makes to that array show through the getter.
 */
namespace Solrovia.Peripheral.Common
{
    public class ReaderDegradedCardRecord
    {
        /// <summary>
        /// 内存初始化。
        /// </summary>
        public ReaderDegradedCardRecord()
        {
            // Empty arrays instead of null let users of the getters read Length without a null
            // check.
            this.facility = new byte[0];
            this.issue = new byte[0];
            this.code = new byte[0];
        }

        private byte[] facility;
        public byte[] Facility
        {
            get { return facility; }
            set
            {
                if (value == null)
                {
                    facility = new byte[0];
                    return;
                }
                facility = value;
            }
        }

        private byte[] issue;
        public byte[] Issue
        {
            get { return issue; }
            set
            {
                if (value == null)
                {
                    issue = new byte[0];
                    return;
                }
                issue = value;
            }
        }

        private byte[] code;
        public byte[] Code
        {
            get { return code; }
            set
            {
                if (value == null)
                {
                    code = new byte[0];
                    return;
                }
                code = value;
            }
        }
    }
}
