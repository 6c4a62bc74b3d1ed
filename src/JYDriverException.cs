using System;

namespace PELDATIX
{
    /// <summary>
    /// 驱动异常. Its Message names the error kind or the driver's code, then the text given.
    /// </summary>
    public sealed class JYDriverException : Exception
    {
        public JYDriverException(JYDriverExceptionPublic errorType)
            : base(errorType.ToString())
        {
        }

        public JYDriverException(JYDriverExceptionPublic errorType, string message)
            : base(errorType + ": " + message)
        {
        }

        public JYDriverException(int errorCode)
            : base("Error code " + errorCode)
        {
        }

        public JYDriverException(int errorCode, string message)
            : base("Error code " + errorCode + ": " + message)
        {
        }

        public JYDriverException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
