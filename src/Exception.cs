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
}
