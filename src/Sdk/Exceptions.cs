using System;

namespace de.talnolio.SDK.Exceptions
{
    /// <summary>
    /// A reader cannot be opened or used.
    /// </summary>
    public class NfcDeviceException : Exception
    {
        public NfcDeviceException(string message) : base(message) { }
    }

    /// <summary>
    /// A tag cannot be read.
    /// </summary>
    public class NfcReadingException : Exception
    {
        public NfcReadingException(string message) : base(message) { }
    }

    /// <summary>
    /// A tag cannot be written.
    /// </summary>
    public class NfcWritingException : Exception
    {
        public NfcWritingException(string message) : base(message) { }
    }

    /// <summary>
    /// A tag or its content is not known.
    /// </summary>
    public class TagUnknownException : Exception
    {
        public TagUnknownException(string message) : base(message) { }
    }
}
