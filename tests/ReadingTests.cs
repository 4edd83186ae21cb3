/*
 * Checks how the driver lists simulated readers and how monitoring turns tags on an opened reader
 * into read and removal events. Listing must name only the known reader types, add serial numbers
 * and leave the readers closed. Monitoring opens the reader and raises one read carrying the UID,
 * type, lock state and decoded NDEF records, then one removal when the tag is taken off. The last
 * two tests cover a Nano Online port that does not match, and StopMonitoring closing readers and
 * ending polling.
 */
using System.Linq;
using System.Text;
using System.Threading;
using de.talnolio.SDK.Exceptions;
using DRARONIX.Model;
using NdefLibrary.Ndef;
using TALNOLIO_SDK_Common.Types;
using Xunit;

namespace DRARONIX.Tests
{
    public class ReadingTests : DriverTest
    {
        [Fact]
        public void GetAllReaders_lists_the_known_types_with_their_serials_and_leaves_them_closed()
        {
            // Attaches five readers, the four known types plus an unknown type 42, with serials
            // UN123450 to UN123454.
            var attached = new[] { Classic, Nano, NanoOnline, Xl, 42u }.Select((type, i) => uFCoder.AttachReader(type, "UN12345" + i)).ToList();

            var devices = Api.GetAllReaders().Cast<NfcDeviceUfr>().ToList();

            // Only four devices come back, in the order they were attached, with the unknown type
            // dropped.
            Assert.Equal(new[] { ReaderType.DLogicUfrClassic, ReaderType.DLogicUfrNano, ReaderType.DLogicUfrNanoOnline, ReaderType.DLogicUfrXl }
                .Select(t => t.Fullname), devices.Select(d => d.ReaderName()));
            // Each serial is prefixed with 'SN: '.
            Assert.Equal(new[] { "SN: UN123450", "SN: UN123451", "SN: UN123452", "SN: UN123453" }, devices.Select(d => d.SerialNb));
            Assert.All(attached, r => Assert.False(r.Opened));
        }

        [Fact]
        public void GetReaders_finds_a_Nano_for_emulation_and_leaves_a_Classic_out()
        {
            uFCoder.AttachReader(Classic, "C1");
            // A Classic on its own yields no device.
            Assert.Empty(Api.GetReaders(false));

            uFCoder.Reset();
            var nano = uFCoder.AttachReader(Nano, "N1");
            // Both values of the flag find the Nano, and neither call opens it.
            Assert.Equal("D-Logic uFR Nano", Assert.Single(Api.GetReaders(false)).ReaderName());
            Assert.Equal("D-Logic uFR Nano", Assert.Single(Api.GetReaders(true)).ReaderName());
            Assert.False(nano.Opened);
        }

        [Fact]
        public void Monitoring_raises_one_read_with_the_tag_and_its_records_then_a_removal()
        {
            var reader = uFCoder.AttachReader(Nano, "N1");
            var tag = new SimTag(DLOGIC_CARD_TYPE.DL_NTAG_213, Uid);
            foreach (var record in new NdefRecord[] { new NdefUriRecord { Uri = "https://example.com" }, new NdefTextRecord { Text = "Hello" },
                new NdefVcardRecordBase { Payload = Encoding.UTF8.GetBytes("BEGIN:VCARD") },
                new NdefRecord { TypeNameFormat = NdefRecord.TypeNameFormatType.Mime, Type = Encoding.UTF8.GetBytes("text/plain"), Payload = new byte[] { 0x41 } },
                new NdefRecord { TypeNameFormat = NdefRecord.TypeNameFormatType.Mime, Type = Encoding.UTF8.GetBytes("image/png"), Payload = new byte[] { 0x89, 0x50, 0xFF } } })
            {
                // Each record goes onto the simulated tag with its TNF, type and payload, and the
                // third field is left empty.
                tag.Records.Add(new SimRecord((byte)record.TypeNameFormat, record.Type, new byte[0], record.Payload));
            }
            uFCoder.PutTag(reader, tag);

            Assert.True(Start(Api.GetAllReaders()));

            Assert.True(WaitFor(() => Read.Count == 1));
            // After the first read, the test waits 700 ms so that a repeated read of the same tag
            // would show up in Read.
            Thread.Sleep(700);
            var read = Assert.Single(Read);
            // The seven UID bytes come back as 14 uppercase hex digits with no separators.
            Assert.Equal((TagType.NTag213, "04A21F3C5D6E80", false), (read.Tag_Type, read.UID, read.IsLocked));
            Assert.Equal("https://example.com", Assert.IsType<NdefUriRecord>(read.NdefRecords[0]).Uri);
            Assert.Equal("Hello", Assert.IsType<NdefTextRecord>(read.NdefRecords[1]).Text);
            // The vCard record comes back as its own record type rather than as a plain MIME
            // record.
            Assert.Equal("BEGIN:VCARD", Encoding.UTF8.GetString(Assert.IsType<NdefVcardRecordBase>(read.NdefRecords[2]).Payload));
            // The MIME payload 0x41 decodes to 'A'.
            Assert.Equal(("text/plain", "A"), (Encoding.UTF8.GetString(read.NdefRecords[3].Type), Encoding.UTF8.GetString(read.NdefRecords[3].Payload)));
            // Binary payloads that are not valid text come back as the raw bytes.
            Assert.Equal(new byte[] { 0x89, 0x50, 0xFF }, read.NdefRecords[4].Payload);

            // While monitoring runs, the listing still shows one reader, and that reader is open.
            Assert.Single(Api.GetAllReaders());
            Assert.True(reader.Opened);

            uFCoder.RemoveTag(reader);
            // Taking the tag off raises exactly one removal.
            Assert.True(WaitFor(() => Removed == 1));
        }

        [Fact]
        public void StartMonitoring_throws_for_a_reader_that_cannot_be_opened_and_uses_the_Nano_Online_port()
        {
            var nano = uFCoder.AttachReader(Nano, "N1");
            var online = uFCoder.AttachReader(NanoOnline, "O1", "/dev/ttyUSB3");
            var devices = Api.GetAllReaders();

            // The port set here does not match the one the Nano Online was attached on, so
            // starting throws.
            NfcApiUfr.ufrNanoOnlinePort = "/dev/ttyUSB1";
            Assert.Throws<NfcDeviceException>(() => Start(devices));
            // The failed start also leaves the Nano closed.
            Assert.False(nano.Opened);

            // With the matching port, starting succeeds and Start sets Devices, which Dispose
            // later uses.
            NfcApiUfr.ufrNanoOnlinePort = "/dev/ttyUSB3";
            Assert.True(Start(devices));
            Assert.True(online.Opened);
        }

        [Fact]
        public void StopMonitoring_stops_polling_and_closes_the_readers()
        {
            var (reader, _) = MonitorNano();

            Assert.True(Api.StopMonitoring(Devices));
            // Devices is cleared so that Dispose does not stop monitoring a second time.
            Devices = null;

            Assert.False(reader.Opened);
            // The reader is reopened directly in the simulator, so that a missing read can only
            // mean polling has stopped.
            uFCoder.ReaderList_OpenByIndex(0, out _);
            uFCoder.RemoveTag(reader);
            Thread.Sleep(500);
            // A different tag (an NTAG 215 with the UID reversed) would give a second read if
            // polling were still running.
            uFCoder.PutTag(reader, new SimTag(DLOGIC_CARD_TYPE.DL_NTAG_215, Uid.Reverse().ToArray()));
            Thread.Sleep(1000);
            // Only the read from MonitorNano remains.
            Assert.Single(Read);
        }
    }
}
