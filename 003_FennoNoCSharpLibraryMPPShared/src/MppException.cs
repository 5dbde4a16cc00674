/*
 * Defines a serializable exception type whose constructors pass an optional message and inner
 * exception unchanged to the matching System.Exception constructors.
 */
using System;
using System.Runtime.Serialization;


namespace FennoNo.CSharp.Library.MPP.Shared
{
    [Serializable]
    public class MppException : Exception
    {
        public MppException()
        {
        }

        public MppException(string message) : base(message)
        {
        }

        public MppException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Used when an instance is deserialized, so that the base class can rebuild its stored
        /// state from the serialization data.
        /// </summary>
        protected MppException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
