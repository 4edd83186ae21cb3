using System.Collections.Generic;
using NdefLibrary.Ndef;
using TALNOLIO_SDK_Common.Types;

namespace TALNOLIO_SDK_Common.Model
{
    /// <summary>
    /// A reader as the SDK knows it: its name and its type.
    /// </summary>
    public class NfcDevice
    {
        private readonly string name;

        public ReaderType Type { get; }

        public NfcDevice(string name, ReaderType type)
        {
            this.name = name;
            Type = type;
        }

        public string ReaderName()
        {
            return name;
        }
    }

    /// <summary>
    /// A tag as read from or written to a reader.
    /// </summary>
    public class Tag
    {
        public string UID { get; set; }
        public TagType Tag_Type { get; set; }
        public List<NdefRecord> NdefRecords { get; set; } = new List<NdefRecord>();
        public bool IsLocked { get; set; }
    }
}
