namespace HYPLUGIN
{
    /// <summary>
    /// The plug-in's settings and what the drive last said, shared by the host and Serial_Port.
    /// </summary>
    public static class Saveset
    {
        /// <summary>Saved serial port, such as COM3 or /dev/ttyUSB0.</summary>
        public static string Port2;
        /// <summary>Saved baud rate, as text.</summary>
        public static string Baud2;
        /// <summary>Whether polling reads the drive's output current.</summary>
        public static bool AmpCB;
        /// <summary>Byte 5 of the drive's last reply to a status read.</summary>
        public static int Func;
        /// <summary>Set when the drive answers the connection test.</summary>
        public static bool HYset;
        /// <summary>The last command frame, sent again by the polling loop.</summary>
        public static byte[] Fool;
    }
}
