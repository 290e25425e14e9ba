namespace Obvimex.AnalogSensorTerminal.Literals
{
    /// <summary>
    /// AST constant definition
    /// </summary>
    public class AstConst
    {
        /// <summary>
        /// Number of acquired data channels.
        /// </summary>
        public const int RawDataChannelDim = 8;

        /// <summary>
        /// Maximum value of PORTNo
        /// </summary>
        public const int PortMax = 65535;

        /// <summary>
        /// Minimum value of PORTNo
        /// </summary>
        public const int PortMin = 0;

        /// <summary>
        /// Minimum value of PACKET
        /// </summary>
        public const int MinPacketSize = 0;

        /// <summary>
        /// Maximum value of PACKET
        /// </summary>
        public const int MaxPacketSize = 1048576;

        /// <summary>
        /// Minimum value of lines(rows)
        /// </summary>
        public const int MinLineRows = 0;

        /// <summary>
        /// Maximum value of lines(rows)
        /// </summary>
        public const int MaxLineRows = 1048576;

        /// <summary>
        /// Maximum number of registration of SSP
        /// </summary>
        public const int RegSspMax = 100;

        /// <summary>
        /// Minimum length of SSP name
        /// </summary>
        public const int SspNameLengthMin = 1;

        /// <summary>
        /// Maximum length of SSP name
        /// </summary>
        public const int SspNameLengthMax = 64;
    }
}
