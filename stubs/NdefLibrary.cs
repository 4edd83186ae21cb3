// Stand-in for NdefLibrary, which NuGet does not serve: the NDEF record types the driver uses,
// with the NFC Forum encodings of URI and text payloads. Only the members the project calls.
using System;
using System.Linq;
using System.Text;

namespace NdefLibrary.Ndef
{
    /// <summary>
    /// One NDEF record: its type name format, type, id and payload.
    /// </summary>
    public class NdefRecord
    {
        /// <summary>
        /// The NFC Forum type name format values.
        /// </summary>
        public enum TypeNameFormatType : byte
        {
            Empty = 0x00,
            NfcRtd = 0x01,
            Mime = 0x02,
            Uri = 0x03,
            ExternalRtd = 0x04,
            Unknown = 0x05,
            Unchanged = 0x06,
            Reserved = 0x07
        }

        public TypeNameFormatType TypeNameFormat { get; set; }
        public byte[] Type { get; set; }
        public byte[] Id { get; set; }
        public byte[] Payload { get; set; } = new byte[0];
    }

    /// <summary>
    /// Well-known URI record: an identifier code that abbreviates the prefix, then the rest of the URI.
    /// </summary>
    public class NdefUriRecord : NdefRecord
    {
        private static readonly string[] prefixes = ("|http://www.|https://www.|http://|https://|tel:|mailto:" +
            "|ftp://anonymous:anonymous@|ftp://ftp.|ftps://|sftp://|smb://|nfs://|ftp://|dav://|news:|telnet://|imap:" +
            "|rtsp://|urn:|pop:|sip:|sips:|tftp:|btspp://|btl2cap://|btgoep://|tcpobex://|irdaobex://|file://" +
            "|urn:epc:id:|urn:epc:tag:|urn:epc:pat:|urn:epc:raw:|urn:epc:|urn:nfc:").Split('|');

        public NdefUriRecord()
        {
            TypeNameFormat = TypeNameFormatType.NfcRtd;
            Type = Encoding.ASCII.GetBytes("U");
        }

        public string Uri
        {
            get
            {
                if (Payload.Length == 0)
                {
                    return "";
                }
                var prefix = Payload[0] < prefixes.Length ? prefixes[Payload[0]] : "";
                return prefix + Encoding.UTF8.GetString(Payload, 1, Payload.Length - 1);
            }
            set
            {
                // The longest prefix the URI starts with is abbreviated; code 0 keeps it whole.
                var code = Enumerable.Range(0, prefixes.Length).Where(i => value.StartsWith(prefixes[i], StringComparison.Ordinal))
                    .OrderByDescending(i => prefixes[i].Length).First();
                Payload = new[] { (byte)code }.Concat(Encoding.UTF8.GetBytes(value.Substring(prefixes[code].Length))).ToArray();
            }
        }
    }

    /// <summary>
    /// Well-known text record: a status byte with the language code's length, the language code, then the text.
    /// </summary>
    public class NdefTextRecord : NdefRecord
    {
        private const string languageCode = "en";

        public NdefTextRecord()
        {
            TypeNameFormat = TypeNameFormatType.NfcRtd;
            Type = Encoding.ASCII.GetBytes("T");
        }

        public string Text
        {
            get
            {
                if (Payload.Length == 0)
                {
                    return "";
                }
                // Bit 7 of the status byte selects UTF-16, bits 0 to 5 give the language code's length.
                var encoding = (Payload[0] & 0x80) != 0 ? Encoding.BigEndianUnicode : Encoding.UTF8;
                var start = Math.Min(1 + (Payload[0] & 0x3F), Payload.Length);
                return encoding.GetString(Payload, start, Payload.Length - start);
            }
            set
            {
                Payload = new[] { (byte)languageCode.Length }.Concat(Encoding.ASCII.GetBytes(languageCode))
                    .Concat(Encoding.UTF8.GetBytes(value)).ToArray();
            }
        }
    }

    /// <summary>
    /// vCard record: a MIME record of type text/x-vCard whose payload is the vCard.
    /// </summary>
    public class NdefVcardRecordBase : NdefRecord
    {
        public NdefVcardRecordBase()
        {
            TypeNameFormat = TypeNameFormatType.Mime;
            Type = Encoding.ASCII.GetBytes("text/x-vCard");
        }
    }
}
