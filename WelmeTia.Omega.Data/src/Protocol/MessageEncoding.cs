namespace WelmeTia.Omega.Data.Protocol
{
    /// <summary>
    /// Control bytes of a frame: SoH, DC3, the 5-byte type, STX, the payload, EoT; the layout
    /// DefaultMessageParser reads.
    /// </summary>
    public static class MessageEncoding
    {
        public const byte SoH = 0x01;
        public const byte DC3 = 0x13;
        public const byte STX = 0x02;
        public const byte EoT = 0x04;
    }
}
