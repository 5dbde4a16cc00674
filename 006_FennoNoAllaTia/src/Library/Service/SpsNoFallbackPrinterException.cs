/*
 * Exception type named for the case of no fallback printer being available. It adds no members,
 * and each constructor, including the serialization one, passes its arguments to the matching
 * Exception constructor.
 */
using System;
using System.Runtime.Serialization;

namespace FennoNo.AllaTia.Library.Service
{
    [Serializable]
    public class SpsNoFallbackPrinterException : Exception
    {
        public SpsNoFallbackPrinterException()
        {
        }

        public SpsNoFallbackPrinterException(string message) : base(message)
        {
        }

        public SpsNoFallbackPrinterException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected SpsNoFallbackPrinterException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
