/*
 * Base exception for the library, with the standard exception constructors.
 */
using System;
using System.Runtime.Serialization;

namespace FennoNo.SmartJobManager.Library
{
    [Serializable]
    public class SmartJobManagerException : Exception
    {
        public SmartJobManagerException() : base() { }

        public SmartJobManagerException(string message) : base(message) { }

        public SmartJobManagerException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Used when a serialized instance is rebuilt; SmartJobManagerApiException chains its own
        /// serialization constructor to it.
        /// </summary>
        protected SmartJobManagerException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
