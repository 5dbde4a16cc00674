/*
 * Exception type used by Sps, for example when GetDestinationEndPoint finds no IPv4 address. Each
 * constructor passes its arguments straight to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace FennoNo.AllaTia.Library.Service
{
    [Serializable]
    public class SpsException : Exception
    {
        public SpsException()
        {
        }

        public SpsException(string message) : base(message)
        {
        }

        public SpsException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected SpsException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
