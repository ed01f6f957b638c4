using System;
using System.Runtime.Serialization;

namespace PrisaDex.Zalsalix
{

    /// <summary>
    /// FieldControlError is None unless the first constructor is used. Deserialization does not
    /// restore it.
    /// </summary>
    public class FieldControlException : Exception
    {
        public FieldControlException(string message, FieldControlError fieldControlError)
            : base(message)
        {
            FieldControlError = fieldControlError;
        }

        public FieldControlException(string message)
            : base(message)
        {
            FieldControlError = FieldControlError.None;
        }

        public FieldControlException(string message, Exception innerException)
            : base(message, innerException)
        {
            FieldControlError = FieldControlError.None;
        }

        protected FieldControlException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            FieldControlError = FieldControlError.None;
        }

        public FieldControlError FieldControlError { get; }
    }
}
