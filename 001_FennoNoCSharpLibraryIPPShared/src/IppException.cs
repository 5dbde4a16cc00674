/*
 * Exception type that Connection throws when sending a job fails, wrapping the underlying error;
 * each constructor passes its arguments straight to Exception.
 */
using System;
using System.Runtime.Serialization;


namespace FennoNo.CSharp.Library.IPP.Shared
{
    /// <summary>
    /// General exception for IPP errors
    /// </summary>
    [Serializable()]
    public class IppException : Exception
    {
        public IppException() : base()
        {
        }

        public IppException(string message) : base(message)
        {
        }

        public IppException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Rebuilds an instance from serialized data during deserialization.
        /// </summary>
        protected IppException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
