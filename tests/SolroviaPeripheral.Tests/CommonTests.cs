/*
 * Round-trip and edge-case tests for shared peripheral types. The first test writes a
 * configuration block to data flash and reads it back with a fresh reader, including which bytes
 * its CRC covers. The second sets, tests and serializes MessagingFlags, and the third checks how
 * three card-record classes treat arrays assigned to them. Each test builds its own objects, and
 * the first resets the board so writes from earlier tests do not carry over.
 */
namespace SolroviaPeripheral.Tests
{
    using System;
    using System.Net;
    using Solrovia.Configuration.ConfigurationCommon;
    using Solrovia.Peripheral.AccessControl;
    using Solrovia.Peripheral.Common;
    using Solrovia.Peripheral.Hal;
    using Xunit;

    public class CommonTests
    {
        [Fact]
        public void DataFlashConfigWrittenIsReadBackWithItsCrc()
        {
            // The program's data flash on the board stand-in, fresh.
            Board.Reset();
            DataFlash flash = DataFlash.Instance;
            // Nothing is stored until Update returns true. A second DataFlashConfig over the same
            // flash is what proves the values persisted.
            DataFlashConfig config = new DataFlashConfig(flash);

            config.BootloaderVersion = new FirmwareVersion(2, 5);
            config.IPAddress = IPAddress.Parse("127.0.0.2");
            config.SubnetMask = IPAddress.Parse("255.255.255.0");
            config.DhcpEnabled = true;
            config.MacAddress = new byte[] { 0, 0x11, 0x22, 0x33, 0x44, 0x55 };
            config.BootImage = BootImage8603.Image2;
            config.LoggingLevel = LoggingLevel.TracedComms;
            // The string form "03.07" must compare equal to FirmwareVersion(3, 7) once read back,
            // so the two constructors agree.
            config.BootImageConfig[1].ImageVersion = new FirmwareVersion("03.07");
            config.BootImageConfig[1].Length = 4096;
            Assert.True(config.Update());

            DataFlashConfig again = new DataFlashConfig(flash);
            Assert.Equal("02.05", again.BootloaderVersion.ToString());
            Assert.Equal(IPAddress.Parse("127.0.0.2"), again.IPAddress);
            Assert.Equal(IPAddress.Parse("255.255.255.0"), again.SubnetMask);
            Assert.True(again.DhcpEnabled);
            Assert.False(again.DebugDhcpEnabled);
            Assert.Equal(new byte[] { 0, 0x11, 0x22, 0x33, 0x44, 0x55 }, again.MacAddress);
            Assert.Equal(BootImage8603.Image2, again.BootImage);
            Assert.Equal(LoggingLevel.TracedComms, again.LoggingLevel);
            Assert.Equal(new FirmwareVersion(3, 7), again.BootImageConfig[1].ImageVersion);
            Assert.Equal(4096, again.BootImageConfig[1].Length);
            // Entry 0 is never set here, so this only requires the written version to rank at or
            // above whatever entry 0 reads back as.
            Assert.True(again.BootImageConfig[1].ImageVersion >= again.BootImageConfig[0].ImageVersion);

            uint crc = again.Crc;
            // The Crc read from flash must equal one recomputed from the stored bytes.
            Assert.Equal(again.computeCrc(), crc);
            // The CRC covers bytes 0..131: a change there changes it, the CRC bytes do not count.
            byte[] block = new byte[136];
            // Reads 136 bytes of page 0: the 132 covered bytes plus the four after them.
            Assert.True(flash.ReadData(0, 0, block));
            // Flipping every bit of byte 131, the last covered byte, must change the recomputed
            // CRC. The byte is then written back so only one change is in play at each probe.
            Assert.True(flash.WriteAndVerifyData(0, 131, new byte[] { (byte)(block[131] ^ 0xFF) }));
            Assert.NotEqual(crc, new DataFlashConfig(flash).computeCrc());
            Assert.True(flash.WriteAndVerifyData(0, 131, new byte[] { block[131] }));
            // Byte 133 lies past the covered range, so flipping it leaves the recomputation equal
            // to the stored crc.
            Assert.True(flash.WriteAndVerifyData(0, 133, new byte[] { (byte)(block[133] ^ 0xFF) }));
            Assert.Equal(crc, new DataFlashConfig(flash).computeCrc());
        }

        [Fact]
        public void MessagingFlagsTestSetAndSerialize()
        {
            // SetFlags returns the combined value, so chaining two calls yields a value holding
            // both flags.
            MessagingFlags flags = MessagingFlags.None.SetFlags(MessagingFlags.AllInputPoints).SetFlags(MessagingFlags.LocalCommunications);
            Assert.True(flags.Has(MessagingFlags.AllInputPoints | MessagingFlags.LocalCommunications));
            // Has requires every bit of its argument, and Backcompatibility is missing.
            Assert.False(flags.Has(MessagingFlags.AllInputPoints | MessagingFlags.Backcompatibility));
            Assert.True(flags.DoesNotHave(MessagingFlags.Backcompatibility));
            // With None as argument DoesNotHave returns false, as the test requires.
            Assert.False(flags.DoesNotHave(MessagingFlags.None));

            // Serialize writes the most significant byte first: 0x01020304 becomes 1, 2, 3, 4.
            byte[] bytes = ((MessagingFlags)0x01020304).Serialize();
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, bytes);
            // Reading four bytes from offset 1 gives 0, 0, 0, 10 and skips the leading 9. Equality
            // with flags means the two chained flags together have value 10.
            Assert.Equal(flags, MessagingFlags.None.Deserialize(new byte[] { 9, 0, 0, 0, 10 }, 1));
            // A buffer too short for the four bytes gives None instead of throwing.
            Assert.Equal(MessagingFlags.None, flags.Deserialize(new byte[] { 0, 0, 8 }, 0));
        }

        [Fact]
        public void CardRecordsKeepTheirRulesForArrays()
        {
            ReaderMasterCardRecord master = new ReaderMasterCardRecord();
            byte[] code = { 1, 2, 3 };
            // Changing code[0] afterwards leaves the stored Code as 1, 2, 3, so the master record
            // keeps a copy.
            master.Code = code;
            code[0] = 9;
            Assert.Equal(new byte[] { 1, 2, 3 }, master.Code);
            master.Facility = new byte[] { 1, 2, 3, 4 };
            // A four-byte Facility comes back two bytes long.
            Assert.Equal(2, master.Facility.Length);
            // A null Issue must throw rather than be stored.
            Assert.ThrowsAny<Exception>(() => master.Issue = null);

            ReaderDegradedCardRecord degraded = new ReaderDegradedCardRecord();
            degraded.Code = null;
            // The degraded record turns a null Code into an empty array.
            Assert.Empty(degraded.Code);

            AccessPointLegacyCardRecord legacy = new AccessPointLegacyCardRecord();
            legacy.Facility = null;
            Assert.Empty(legacy.Facility);
            legacy.Code = code;
            // Unlike the master record, the legacy record keeps the very array it was given for
            // Code.
            Assert.Same(code, legacy.Code);
        }
    }
}
