using System.Text;
using NdefLibrary.Ndef;

namespace TALNOLIO_SDK_Common.Util
{
    /// <summary>
    /// Turns NDEF records into the plaintext a user reads and writes.
    /// </summary>
    public static class NdefUtil
    {
        /// <summary>
        /// Length of the language code that a text record's Text starts with as GetRecords hands it over.
        /// </summary>
        private const int languageCodeLength = 2;

        /// <summary>
        /// The NFC Forum URI prefixes in the order of their identifier codes, from 0x01 on.
        /// </summary>
        public static readonly string[] URIIDENTIFIERCODES =
        {
            "http://www.", "https://www.", "http://", "https://", "tel:", "mailto:", "ftp://anonymous:anonymous@",
            "ftp://ftp.", "ftps://", "sftp://", "smb://", "nfs://", "ftp://", "dav://", "news:", "telnet://", "imap:",
            "rtsp://", "urn:", "pop:", "sip:", "sips:", "tftp:", "btspp://", "btl2cap://", "btgoep://", "tcpobex://",
            "irdaobex://", "file://", "urn:epc:id:", "urn:epc:tag:", "urn:epc:pat:", "urn:epc:raw:", "urn:epc:", "urn:nfc:"
        };

        /// <summary>
        /// The full URL of a URI record, its prefix written out.
        /// </summary>
        public static string GetUrlAsString(NdefRecord record)
        {
            return new NdefUriRecord { Payload = record.Payload }.Uri;
        }

        /// <summary>
        /// The text of a text record, without status byte and language code.
        /// </summary>
        public static string GetTextAsString(NdefRecord record)
        {
            return new NdefTextRecord { Payload = record.Payload }.Text;
        }

        /// <summary>
        /// The payload of a vCard record as UTF-8.
        /// </summary>
        public static string GetVCardAsString(NdefRecord record)
        {
            return GetMimeAsString(record);
        }

        /// <summary>
        /// The payload of a MIME record as UTF-8.
        /// </summary>
        public static string GetMimeAsString(NdefRecord record)
        {
            return Encoding.UTF8.GetString(record.Payload);
        }

        /// <summary>
        /// The text of a record whose Text still starts with its language code.
        /// </summary>
        public static string GetPlaintextAsString(NdefTextRecord record)
        {
            return record.Text.Length < languageCodeLength ? "" : record.Text.Substring(languageCodeLength);
        }
    }
}
