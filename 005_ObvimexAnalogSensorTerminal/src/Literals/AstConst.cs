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
        /// PACKET Minimum value of
        /// </summary>
        public const int MinPacketSize = 0;

        /// <summary>
        /// PACKET Maximum value of
        /// </summary>
        public const int MaxPacketSize = 1048576;

        /// <summary>
        /// lines(rows) Minimum value of
        /// </summary>
        public const int MinLineRows = 0;

        /// <summary>
        /// lines(rows) Maximum value of
        /// </summary>
        public const int MaxLineRows = 1048576;

        /// <summary>
        /// Maximum number of registration of SSP
        /// </summary>
        public const int RegSspMax = 100;

        /// <summary>
        /// SSP name Minimum value of
        /// </summary>
        public const int SspNameLengthMin = 1;

        /// <summary>
        /// SSP name Maximum value of
        /// </summary>
        public const int SspNameLengthMax = 64;
    }
}
