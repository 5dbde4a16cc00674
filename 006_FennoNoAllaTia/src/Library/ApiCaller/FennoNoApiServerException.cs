/*
 * Declares an exception type that only forwards its constructors to FennoNoApiException.
 */
using System;

namespace FennoNo.AllaTia.Library.ApiCaller
{
    /// <summary>
    /// Adds no members. Callers can catch it apart from other FennoNoApiException types.
    /// </summary>
    [Serializable]
    public class FennoNoApiServerException : FennoNoApiException
    {
        /// <summary>
        /// ErrorCode stays 0 and Type stays Unknown unless the thrower sets them.
        /// </summary>
        public FennoNoApiServerException()
        {
        }

        public FennoNoApiServerException(string message) : base(message)
        {
        }

        public FennoNoApiServerException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Runtime serialization constructor; all restored state comes from base constructors.
        /// </summary>
        protected FennoNoApiServerException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }
}
