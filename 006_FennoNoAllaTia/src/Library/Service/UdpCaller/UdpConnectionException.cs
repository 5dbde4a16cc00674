/*
 * Exception thrown when the destination address yields no IPv4 address. Its four constructors
 * follow the standard pattern, and the protected one supports deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace FennoNo.AllaTia.Library.Service.UdpCaller
{
    [Serializable]
    public class UdpConnectionException : Exception
    {
        public UdpConnectionException()
        {
        }

        public UdpConnectionException(string message) : base(message)
        {
        }

        public UdpConnectionException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected UdpConnectionException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
