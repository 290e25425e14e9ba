using System;

namespace Obvimex.AnalogSensorTerminal.Exception
{
    /// <summary>
    /// Common Exception
    /// </summary>
    public class AstException : System.Exception
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public AstException() { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="msg"></param>
        public AstException(string msg)
            : base(msg)
        { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="msg"></param>
        public AstException(string msg, System.Exception inner)
            : base(msg, inner)
        { }
    }

    /// <summary>
    /// Index Exception
    /// </summary>
    public class AstExceptionInvalidIndex : AstException
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public AstExceptionInvalidIndex() { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="msg"></param>
        public AstExceptionInvalidIndex(string msg)
            : base(msg)
        { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="msg"></param>
        public AstExceptionInvalidIndex(string msg, System.Exception inner)
            : base(msg, inner)
        { }
    }

    /// <summary>
    /// Outside the range Exception
    /// </summary>
    public class AstExceptionInvalidRange : AstException
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public AstExceptionInvalidRange() { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="msg"></param>
        public AstExceptionInvalidRange(string msg)
            : base(msg)
        { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="msg"></param>
        public AstExceptionInvalidRange(string msg, System.Exception inner)
            : base(msg, inner)
        { }
    }

    /// <summary>
    /// Invalid Value Exception
    /// </summary>
    public class AstExceptionInvalidValue : AstException
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public AstExceptionInvalidValue() { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="msg"></param>
        public AstExceptionInvalidValue(string msg)
            : base(msg)
        { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="msg"></param>
        public AstExceptionInvalidValue(string msg, System.Exception inner)
            : base(msg, inner)
        { }
    }

    /// <summary>
    /// Invalid type Exception
    /// </summary>
    public class AstExceptionInvalidType : AstException
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public AstExceptionInvalidType() { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="msg"></param>
        public AstExceptionInvalidType(string msg)
            : base(msg)
        { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="msg"></param>
        public AstExceptionInvalidType(string msg, System.Exception inner)
            : base(msg, inner)
        { }
    }
}
