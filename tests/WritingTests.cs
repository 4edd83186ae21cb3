/*
 * Writes NDEF records through the driver onto a simulated tag and reads them back by lifting the
 * tag and putting it back. Each record is compared as plain text. The tests cover replacing and
 * appending records, placeholder mirroring of the UID and counter, write locking, and writing with
 * no tag present. A failure is checked as a false result plus exactly one error event.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DRARONIX.Model;
using NdefLibrary.Ndef;
using TALNOLIO_SDK_Common.Util;
using Xunit;

namespace DRARONIX.Tests
{
    public class WritingTests : DriverTest
    {
        /// <summary>
        /// Wraps the records in a TagUfr, which is the input WriteTag takes.
        /// </summary>
        private static TagUfr TagWith(params NdefRecord[] records)
        {
            return new TagUfr { NdefRecords = records.ToList() };
        }

        /// <summary>
        /// Builds a MIME record of type text/plain holding the given text as UTF-8.
        /// </summary>
        private static NdefRecord Mime(string text)
        {
            return new NdefRecord { TypeNameFormat = NdefRecord.TypeNameFormatType.Mime, Type = Encoding.UTF8.GetBytes("text/plain"), Payload = Encoding.UTF8.GetBytes(text) };
        }

        private static string Plaintext(NdefRecord record)
        {
            // URI and text records are turned into strings by NdefUtil, and any other record,
            // vCard included, becomes its type, a colon and its payload, for example
            // text/plain:plain.
            return record is NdefUriRecord ? NdefUtil.GetUrlAsString(record)
                : record is NdefTextRecord ? NdefUtil.GetTextAsString(record)
                : Encoding.UTF8.GetString(record.Type) + ":" + NdefUtil.GetMimeAsString(record);
        }

        private static IEnumerable<string> Plaintexts(IEnumerable<NdefRecord> records)
        {
            return records.Select(Plaintext);
        }

        [Fact]
        public void WriteTag_replaces_the_records_with_uri_text_vcard_and_mime()
        {
            var (reader, _) = MonitorNano();
            // The result is ignored, because this only leaves a record on the tag for the next
            // write to replace.
            Api.WriteTag(Devices[0], TagWith(new NdefTextRecord { Text = "Old" }));
            var records = new[] { new NdefUriRecord { Uri = "https://example.com/a" }, new NdefTextRecord { Text = "Hello" },
                new NdefVcardRecordBase { Payload = Encoding.UTF8.GetBytes("BEGIN:VCARD\nFN:Ann\nEND:VCARD") },
                Mime("plain") };

            // By default the write replaces all the records already on the tag.
            Assert.True(Api.WriteTag(Devices[0], TagWith(records)));

            var read = ReadBack(reader).NdefRecords;
            Assert.Equal(Plaintexts(records), Plaintexts(read));
            // The vCard keeps its record type through the round trip.
            Assert.IsType<NdefVcardRecordBase>(read[2]);
        }

        [Fact]
        public void WriteTag_without_override_appends_after_the_records_on_the_tag()
        {
            var (reader, _) = MonitorNano();
            Api.WriteTag(Devices[0], TagWith(new NdefUriRecord { Uri = "https://www.example.com" }, new NdefTextRecord { Text = "First" }));

            // With overrideTag set to false, the new record is added after the two records already
            // on the tag.
            Assert.True(Api.WriteTag(Devices[0], TagWith(new NdefTextRecord { Text = "Second" }), overrideTag: false));

            Assert.Equal(new[] { "https://www.example.com", "First", "Second" }, Plaintexts(ReadBack(reader).NdefRecords));
        }

        [Fact]
        public void WriteTag_mirrors_uid_counter_and_both_where_the_placeholder_stood()
        {
            var (reader, tag) = MonitorNano();

            Assert.True(Api.WriteTag(Devices[0], TagWith(new NdefUriRecord { Uri = "https://example.com/?id={uid}&x=1" },
                new NdefUriRecord { Uri = "https://www.example.com/c/{cnt}/x" }, new NdefTextRecord { Text = "Tag {uidxcnt} end" },
                new NdefTextRecord { Text = "Visit https://shop.test now, code {uid} ok" },
                new NdefVcardRecordBase { Payload = Encoding.UTF8.GetBytes("BEGIN:VCARD\nNOTE:{uid}\nEND:VCARD") },
                Mime("id={uid};"), Mime("{uid}"), new NdefUriRecord { Uri = "https://a.test/?r=http://b.test&id={uid}" })));

            // Placeholders are replaced when the records are written, so the read back already
            // holds the mirrored values.
            var read = Plaintexts(ReadBack(reader).NdefRecords).ToList();
            // The counter is formatted as six uppercase hex digits, so for example 26 gives
            // 00001A.
            var counter = tag.Counter.ToString("X6");
            // {uid} becomes the 14-digit UID, {cnt} the counter, and {uidxcnt} both joined by 'x'.
            // All other text stays as written, including URLs inside text and inside a query.
            Assert.Equal(new[] { "https://example.com/?id=04A21F3C5D6E80&x=1", $"https://www.example.com/c/{counter}/x",
                $"Tag 04A21F3C5D6E80x{counter} end", "Visit https://shop.test now, code 04A21F3C5D6E80 ok",
                "text/x-vCard:BEGIN:VCARD\nNOTE:04A21F3C5D6E80\nEND:VCARD", "text/plain:id=04A21F3C5D6E80;", "text/plain:04A21F3C5D6E80",
                "https://a.test/?r=http://b.test&id=04A21F3C5D6E80" }, read);
        }

        [Fact]
        public void WriteTag_locks_the_tag_which_then_refuses_the_next_write()
        {
            var (reader, _) = MonitorNano();

            // With writeLockTag set to true, the record is written and the tag is then locked.
            Assert.True(Api.WriteTag(Devices[0], TagWith(new NdefTextRecord { Text = "Kept" }), writeLockTag: true));
            var read = ReadBack(reader);
            Assert.True(read.IsLocked);

            // The locked tag refuses this write, raises one error event and keeps 'Kept'.
            Assert.False(Api.WriteTag(Devices[0], TagWith(new NdefTextRecord { Text = "Lost" })));
            Assert.Equal(1, WriteErrors);
            Assert.Equal(new[] { "Kept" }, Plaintexts(ReadBack(reader).NdefRecords));
        }

        [Fact]
        public void WriteTag_with_no_tag_on_the_reader_fails_with_an_error_event()
        {
            var (reader, _) = MonitorNano();
            // The tag is lifted, and the write below does not wait for the removal event.
            uFCoder.RemoveTag(reader);

            // With no tag present, the write returns false and raises exactly one error event.
            Assert.False(Api.WriteTag(Devices[0], TagWith(new NdefTextRecord { Text = "Nowhere" })));
            Assert.Equal(1, WriteErrors);
        }
    }
}
