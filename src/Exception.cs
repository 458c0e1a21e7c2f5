using System;

namespace ValraRel
{
    /// <summary>
    /// An exception thrown when an Enum value can't be switch'ed.
    /// </summary>
    [Serializable]
    public class ExceptionEnum : Exception
    {
        /// <summary>
        /// Includes the value and its type so an unhandled case in a switch can be identified.
        /// </summary>
        public ExceptionEnum(Enum value)
            : base(string.Format("Enum value '{0}' of type '{1}' is unknown", value, value.GetType()))
        {

        }
    }

    /// <summary>
    /// An exception used to signal a stop.
    /// </summary>
    [Serializable]
    public class ExceptionStop : Exception
    {
        /// <summary>
        /// This carries no message; it serves as a signal, not as an error report.
        /// </summary>
        public ExceptionStop()
            : base()
        {

        }
    }

    /// <summary>
    /// An exception whose message is formatted from a format string and its arguments.
    /// </summary>
    [Serializable]
    public class ExceptionFormattable : Exception
    {
        /// <summary>
        /// Without arguments the format is the message as it is, so received text holding
        /// braces is kept.
        /// </summary>
        public ExceptionFormattable(string format, params object[] args)
            : base((args == null || args.Length == 0) ? format : string.Format(format, args))
        {

        }
    }

    /// <summary>
    /// An exception thrown when a received message holds an error keyword.
    /// </summary>
    [Serializable]
    public class ErrorMessageException : Exception
    {
        public ErrorMessageException(string message)
            : base(message)
        {

        }
    }
}
