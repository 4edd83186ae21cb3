namespace TALNOLIO_SDK_Common.Types
{
    /// <summary>
    /// The reader models the SDK knows, by their full names.
    /// </summary>
    public sealed class ReaderType
    {
        public static readonly ReaderType DLogicUfrClassic = new ReaderType("D-Logic uFR Classic");
        public static readonly ReaderType DLogicUfrNano = new ReaderType("D-Logic uFR Nano");
        public static readonly ReaderType DLogicUfrNanoOnline = new ReaderType("D-Logic uFR Nano Online");
        public static readonly ReaderType DLogicUfrXl = new ReaderType("D-Logic uFR XL");

        /// <summary>
        /// Tests match this against ReaderName(), so it must stay the exact display name.
        /// </summary>
        public string Fullname { get; }

        private ReaderType(string fullname)
        {
            Fullname = fullname;
        }
    }

    /// <summary>
    /// The tag chips the SDK knows, with the user memory in bytes from their data sheets.
    /// </summary>
    public sealed class TagType
    {
        /// <summary>
        /// NTAG203 and NTAG213 share the same 144-byte size.
        /// </summary>
        public static readonly TagType NTag203 = new TagType("NTAG203", 144);
        public static readonly TagType NTag213 = new TagType("NTAG213", 144);
        public static readonly TagType NTag215 = new TagType("NTAG215", 504);
        public static readonly TagType NTag216 = new TagType("NTAG216", 888);
        public static readonly TagType NTag413 = new TagType("NTAG 413 DNA", 160);
        public static readonly TagType NTag424 = new TagType("NTAG 424 DNA", 416);
        public static readonly TagType NTag213TT = new TagType("NTAG213 TT", 144);
        public static readonly TagType TagNT3H = new TagType("NT3H1101", 888);
        public static readonly TagType Ultralight = new TagType("MIFARE Ultralight", 48);
        public static readonly TagType UltralightC = new TagType("MIFARE Ultralight C", 144);
        public static readonly TagType UltralightEV1 = new TagType("MIFARE Ultralight EV1", 48);
        public static readonly TagType Desfire = new TagType("MIFARE DESFire", 4096);
        /// <summary>
        /// Unknown reports zero user bytes, so a size check against it never leaves room for data.
        /// </summary>
        public static readonly TagType Unknown = new TagType("Unknown", 0);

        public string ChipName { get; }
        public int UserDataSize { get; }

        private TagType(string chipName, int userDataSize)
        {
            ChipName = chipName;
            UserDataSize = userDataSize;
        }
    }
}
