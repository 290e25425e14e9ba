/*
 * Defines the library's exception types: a base type for connection and configuration failures and
 * two configuration subclasses, so catching RawDataReceiveException covers all of them.
 * ConfigModel throws ConfigInvalidRangeException for out-of-range Port and KeepAliveInterval
 * values and InvalidConfigExcption for most other configuration errors.
 */
using System;

namespace Obvimex.RawDataReceiveClient
{
    [Serializable]
    public class RawDataReceiveException : Exception
    {
        public RawDataReceiveException() { }
        public RawDataReceiveException(string msg) : base(msg) { }
        public RawDataReceiveException(string msg, Exception inner) : base(msg, inner) { }
    }

    [Serializable]
    public class ConfigInvalidRangeException : RawDataReceiveException
    {
        public ConfigInvalidRangeException() { }
        public ConfigInvalidRangeException(string msg) : base(msg) { }
        public ConfigInvalidRangeException(string msg, Exception inner) : base(msg, inner) { }
    }

    [Serializable]
    public class InvalidConfigExcption : RawDataReceiveException
    {
        public InvalidConfigExcption() { }
        public InvalidConfigExcption(string msg) : base(msg) { }
        public InvalidConfigExcption(string msg, Exception inner) : base(msg, inner) { }
    }

}
