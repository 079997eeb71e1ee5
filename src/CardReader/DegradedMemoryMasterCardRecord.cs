/*
 * Stores a reader's master card code, issue and facility in one degraded memory page. Each field
 * is a length byte and a fixed 16-byte area, so the fields start at offsets 4, 21 and 38 whatever
 * their lengths.
 */
namespace Solrovia.Peripheral.CardReader
{
    /// <summary>
    /// The master card page of a reader: code, issue and facility, each a length byte and up to
    /// 16 bytes.
    /// </summary>
    public class DegradedMemoryMasterCardRecord : IDegradedMemoryRecord
    {
        private const byte Kind = 2;
        private const int FieldLength = 16;

        public DegradedMemoryMasterCardRecord()
        {
            // Fields start as empty arrays, never null.
            Clear();
        }

        public byte[] Code { get; set; }

        public byte[] Issue { get; set; }

        public byte[] Facility { get; set; }

        public void Clear()
        {
            Code = new byte[0];
            Issue = new byte[0];
            Facility = new byte[0];
        }

        public byte[] Serialize()
        {
            byte[] page = DegradedMemoryPage.NewPage(Kind);
            int offset = DegradedMemoryPage.HeaderLength;
            // Values longer than 16 bytes are cut to 16. PutBytes returns the next field's offset,
            // 17 bytes further on.
            offset = DegradedMemoryPage.PutBytes(page, offset, Code, FieldLength);
            offset = DegradedMemoryPage.PutBytes(page, offset, Issue, FieldLength);
            DegradedMemoryPage.PutBytes(page, offset, Facility, FieldLength);
            DegradedMemoryPage.Seal(page);
            return page;
        }

        public bool Deserialize(byte[] pageData)
        {
            if (!DegradedMemoryPage.IsValid(pageData, Kind))
            {
                return false;
            }
            int offset = DegradedMemoryPage.HeaderLength;
            Code = DegradedMemoryPage.GetBytes(pageData, offset, FieldLength);
            // Offsets step by 17 to match PutBytes, and a stored length over 16 is read as 16.
            Issue = DegradedMemoryPage.GetBytes(pageData, offset + FieldLength + 1, FieldLength);
            Facility = DegradedMemoryPage.GetBytes(pageData, offset + 2 * (FieldLength + 1), FieldLength);
            return true;
        }

        public byte[] InitialPageData
        {
            get
            {
                return new DegradedMemoryMasterCardRecord().Serialize();
            }
        }
    }
}
