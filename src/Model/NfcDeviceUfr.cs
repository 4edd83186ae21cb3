using System;
using TALNOLIO_SDK_Common.Model;
using TALNOLIO_SDK_Common.Types;

namespace DRARONIX.Model
{
    /// <summary>
    /// A uFR reader: its place in uFCoder's reader list, its serial number, its handle, whether it
    /// is open and the UID of the tag it read last.
    /// </summary>
    public class NfcDeviceUfr : NfcDevice
    {
        public int index { get; set; }
        public string SerialNb { get; set; }
        public UIntPtr hnd { get; set; }
        public bool Opened { get; set; }
        public string LastUid { get; set; }

        public NfcDeviceUfr(string name, ReaderType type) : base(name, type)
        {
        }
    }

    /// <summary>
    /// A tag read by a uFR reader; AlreadyRead is set when the reader read it in the pass before.
    /// </summary>
    public class TagUfr : Tag
    {
        public bool AlreadyRead { get; set; }
    }

    /// <summary>
    /// What a record mirrors from the tag in place of its placeholder.
    /// </summary>
    public enum MIRRORING_VARIANT
    {
        NO_MIRRORING,
        UID,
        CNT,
        UIDxCNT
    }

    /// <summary>
    /// What an NTAG password protects.
    /// </summary>
    public enum PROTECTION_LEVEL
    {
        WRITE_PROTECTION
    }
}
