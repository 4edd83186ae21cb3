/*
 * Drives the uFR driver's NTAG 424 writing and tag emulation calls against the simulated uFCoder,
 * then checks the simulated tag or reader directly. Each test starts from the base class, which
 * resets the simulator and counts read, removal and write-error events. MonitorNano puts a tag on
 * a Nano and waits for its first read. ReadBack lifts the tag and puts it back to see what the
 * driver then reads. The write tests compare raw NDEF bytes, file settings and keys, and the
 * emulation tests compare the reader's emulation memory and flag.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DRARONIX.Model;
using DRARONIX.Util;
using NdefLibrary.Ndef;
using TALNOLIO_SDK_Common.Model;
using Xunit;

namespace DRARONIX.Tests
{
    public class DnaTests : DriverTest
    {
        /// <summary>
        /// Each key is 32 hex digits, which Key turns into 16 bytes.
        /// </summary>
        private const string Master = "00112233445566778899AABBCCDDEEFF", Meta = "0102030405060708090A0B0C0D0E0F10", File = "F0E0D0C0B0A090807060504030201000";
        private const string Url = "https://example.com/p?x=1";
        /// <summary>
        /// Every test uses this as its input tag, and none of them changes it.
        /// </summary>
        private static readonly TagUfr UrlTag = new TagUfr { NdefRecords = new List<NdefRecord> { new NdefUriRecord { Uri = Url } } };

        private static byte[] Key(string hex)
        {
            return System.Convert.FromHexString(hex);
        }

        [Fact]
        public void WriteDnaTag_writes_the_sdm_url_sets_the_file_settings_and_changes_the_keys()
        {
            // This test needs an NTAG 424, while MonitorNano's default type is NTAG 213.
            var (reader, tag) = MonitorNano(DLOGIC_CARD_TYPE.DL_NTAG_424);

            // Passing null here, where the wrong-key test passes Master, lets the write succeed on
            // a fresh tag.
            Assert.True(Api.WriteDnaTag(Devices[0], UrlTag, null, Master, Meta, File));

            var text = "example.com/p?x=1&m=" + new string('0', 32) + "&s=" + new string('0', 16);
            Assert.Equal(new byte[] { 0, (byte)(text.Length + 5), 0xD1, 0x01, (byte)(text.Length + 1), 0x55, 0x04 }, tag.NdefFile[..7]);
            Assert.Equal(text, Encoding.ASCII.GetString(tag.NdefFile, 7, text.Length));
            var settings = tag.FileSettings;
            // The file settings' offsets point just past 'm=' and 's=', at the zero placeholders
            // of 32 and 16 characters.
            Assert.Equal("m=" + new string('0', 32), Encoding.ASCII.GetString(tag.NdefFile, (int)settings.PiccDataOffset - 2, 34));
            Assert.Equal("s=" + new string('0', 16), Encoding.ASCII.GetString(tag.NdefFile, (int)settings.MacOffset - 2, 18));
            // The Wi-Fi test shows that once this value is set, the file refuses further writes.
            Assert.Equal(0x0F, settings.WriteKeyNo);
            // Key slot 1 is not checked here.
            Assert.Equal(new[] { Key(Master), Key(Meta), Key(File) }, new[] { tag.Keys[0], tag.Keys[2], tag.Keys[3] });
            Assert.Equal("https://" + text, Assert.IsType<NdefUriRecord>(Assert.Single(ReadBack(reader).NdefRecords)).Uri);
        }

        [Fact]
        public void WriteDnaTag_with_a_wrong_master_key_fails_and_leaves_the_tag_unchanged()
        {
            var (_, tag) = MonitorNano(DLOGIC_CARD_TYPE.DL_NTAG_424);

            // Here Master is passed where the first test passes null, and because it does not
            // match the tag's keys, the call fails.
            Assert.False(Api.WriteDnaTag(Devices[0], UrlTag, Master, Master, Meta, File));

            Assert.Equal(1, WriteErrors);
            // Nothing was written, so the keys, write-key number and NDEF file are all as on the
            // untouched tag.
            Assert.All(tag.Keys, key => Assert.Equal(new byte[16], key));
            Assert.Equal(0x0E, tag.FileSettings.WriteKeyNo);
            Assert.Equal(new byte[256], tag.NdefFile);
        }

        [Fact]
        public void WriteWifiTag_writes_the_dpp_record_and_fails_once_the_file_is_write_locked()
        {
            var (reader, _) = MonitorNano(DLOGIC_CARD_TYPE.DL_NTAG_424);

            // The written URI is a DPP string rather than UrlTag's URL.
            Assert.True(Api.WriteWifiTag(Devices[0], UrlTag));
            var uri = Assert.IsType<NdefUriRecord>(Assert.Single(ReadBack(reader).NdefRecords)).Uri;
            Assert.StartsWith("DPP:I:SN=", uri);
            Assert.EndsWith(";;", uri);

            // The result is ignored, because this call only serves to write-lock the file, which
            // the first test shows as write-key number 0x0F.
            Api.WriteDnaTag(Devices[0], UrlTag, null, Master, Meta, File);
            // After the lock, this write fails and raises exactly one error event.
            Assert.False(Api.WriteWifiTag(Devices[0], UrlTag));
            Assert.Equal(1, WriteErrors);
        }

        [Fact]
        public void TagEmulator_emulates_the_record_on_the_open_reader_and_StopTagEmulator_ends_it()
        {
            var (reader, _) = MonitorNano();

            // MonitorNano has already opened the reader, so emulation can start.
            Assert.True(Api.TagEmulator(Devices[0], UrlTag));
            var expected = UrlTag.NdefRecords[0];
            // The emulation memory holds the first record's TNF, type and payload.
            Assert.Equal((byte)expected.TypeNameFormat, reader.EmulationRam.Tnf);
            Assert.Equal(expected.Type, reader.EmulationRam.Type);
            Assert.Equal(expected.Payload, reader.EmulationRam.Payload);
            Assert.True(reader.Emulating);

            Assert.True(Api.StopTagEmulator(Devices[0], UrlTag));
            Assert.False(reader.Emulating);
        }

        [Fact]
        public void TagEmulator_with_no_reader_open_fails_with_an_error_event()
        {
            // The reader is attached but never opened, and Devices stays null, so Dispose stops
            // nothing.
            uFCoder.AttachReader(Nano, "N1");
            var device = Assert.Single(Api.GetReaders(false));

            Assert.False(Api.TagEmulator(device, UrlTag));
            Assert.Equal(1, WriteErrors);
        }

        [Fact]
        public void OpenReader_opens_the_given_readers_or_one_through_ReaderOpen()
        {
            var readers = new[] { uFCoder.AttachReader(Nano, "N1"), uFCoder.AttachReader(Classic, "C1") };
            var devices = Api.GetAllReaders();

            // When given a list, OpenReader opens every listed reader, whatever its type.
            new UfrUtil().OpenReader(devices);

            Assert.All(devices, device => Assert.True(((NfcDeviceUfr)device).Opened));
            Assert.All(readers, reader => Assert.True(reader.Opened));

            // In the second case, OpenReader without arguments opens the only attached reader.
            uFCoder.Reset();
            var nano = uFCoder.AttachReader(Nano, "N1");
            new UfrUtil().OpenReader();
            Assert.True(nano.Opened);
            // Once the reader is open, a device built only from a name and type, not taken from
            // the listing, is enough for emulation.
            Assert.True(Api.TagEmulator(new NfcDevice("D-Logic uFR Nano", TALNOLIO_SDK_Common.Types.ReaderType.DLogicUfrNano), UrlTag));
        }
    }
}
