/*
 * Declares an exception type that adds nothing to FennoNoApiException and forwards each of its
 * four constructors to the matching base constructor.
 */
using System;

namespace FennoNo.AllaTia.Library.ApiCaller
{
    /// <summary>
    /// Adds no members. Callers can catch it apart from other FennoNoApiException types.
    /// </summary>
    [Serializable]
    public class FennoNoApiAuthorizationException : FennoNoApiException
    {
        /// <summary>
        /// Sets neither inherited property, so ErrorCode stays 0 and Type stays Unknown unless the
        /// thrower assigns them.
        /// </summary>
        public FennoNoApiAuthorizationException()
        {
        }

        public FennoNoApiAuthorizationException(string message) : base(message)
        {
        }

        public FennoNoApiAuthorizationException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Runtime serialization constructor; since no fields are added here, any restored state
        /// comes from the base chain.
        /// </summary>
        protected FennoNoApiAuthorizationException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }
}
