/*
 * Holds three byte-array fields of a card record, each capped at a fixed length: Facility at 2
 * bytes, Issue at 1 and Code at 5. Each setter copies the given array into a new one and keeps
 * only the leading bytes of longer input, so the record never shares storage with the caller's
 * array.
 */
using System;

namespace Solrovia.Peripheral.Common
{
    public class ReaderMasterCardRecord
    {
        /// <summary>
        /// 内存初始化。
        /// </summary>
        public ReaderMasterCardRecord()
        {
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
                // Input of 2 bytes or fewer is copied whole, while a 3-byte array {0x12, 0x34,
                // 0x56} is cut to {0x12, 0x34}.
                if (value.Length <= 2)
                {
                    facility = new byte[value.Length];
                    Array.Copy(value, facility, value.Length);
                }
                else
                {
                    facility = new byte[2];
                    Array.Copy(value, facility, 2);
                }
            }
        }

        private byte[] issue;
        public byte[] Issue
        {
            get { return issue; }
            set
            {
                if (value.Length <= 1)
                {
                    issue = new byte[value.Length];
                    Array.Copy(value, issue, value.Length);
                }
                else
                {
                    issue = new byte[1];
                    Array.Copy(value, issue, 1);
                }
            }
        }

        private byte[] code;
        public byte[] Code
        {
            get { return code; }
            set
            {
                // A 7-byte input keeps only its first 5 bytes, and an empty input gives an empty
                // array.
                if (value.Length <= 5)
                {
                    code = new byte[value.Length];
                    Array.Copy(value, code, value.Length);
                }
                else
                {
                    code = new byte[5];
                    Array.Copy(value, code, 5);
                }
            }
        }
    }
}
