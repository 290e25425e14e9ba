namespace Obvimex.AnalogSensorTerminal
{
    /// <summary>
    /// AST Thread status enumeration
    /// </summary>
    enum AstThreadState
    {
        /// <summary>
        /// initial value
        /// </summary>
        Init,
        /// <summary>
        /// Stop state
        /// </summary>
        Stop,
        /// <summary>
        /// Run state
        /// </summary>
        Run
    }
}
