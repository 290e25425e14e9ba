namespace Obvimex.AnalogSensorTerminal.Literals
{
    /// <summary>
    /// Type of data
    /// </summary>
    public enum DataType
    {
        None = -1,
        RawData = 0,
        Control,
        DataTypeDim,
    }
}
