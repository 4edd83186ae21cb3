using System;
using System.Collections.Generic;
using TALNOLIO_SDK_Common.Model;

namespace TALNOLIO_SDK_Common
{
    /// <summary>
    /// The SDK's interface of an NFC reader driver: a host lists and watches readers and writes
    /// tags through it, and receives read, removal and error events.
    /// </summary>
    public interface INfcApi
    {
        delegate void OnTagReadHandler(object sender, NfcApiEventArgs e);
        delegate void OnTagRemovedHandler(object sender, NfcApiEventArgs e);
        delegate void OnErrorWhileTagReadingHandler(object sender, NfcApiEventArgs e);
        delegate void OnErrorWhileTagWritingHandler(object sender, NfcApiEventArgs e);

        /// <summary>
        /// The reader an event comes from and the tag it concerns (null on removal).
        /// </summary>
        public class NfcApiEventArgs : EventArgs
        {
            public NfcDevice Device { get; }
            public Tag Tag { get; }

            public NfcApiEventArgs(NfcDevice device, Tag tag)
            {
                Device = device;
                Tag = tag;
            }
        }

        event OnErrorWhileTagReadingHandler OnErrorWhileTagReading;
        event OnErrorWhileTagWritingHandler OnErrorWhileTagWriting;
        event OnTagReadHandler OnTagRead;
        event OnTagRemovedHandler OnTagRemoved;

        List<NfcDevice> GetAllReaders();
        List<NfcDevice> GetReaders(bool nanoOnline);
        bool StartMonitoring(List<NfcDevice> devices);
        bool StopMonitoring(List<NfcDevice> devices);
        bool WriteTag(NfcDevice device, Tag tag, bool writeLockTag = false, bool overrideTag = true, bool writePayload = true,
                      bool writeCC = false, bool writeConfiguration = false, bool authWrite = false);
        bool WriteDnaTag(NfcDevice device, Tag tag, string currentMasterKey, string newMasterKey, string sdmMetaKey, string sdmFileKey);
    }
}
