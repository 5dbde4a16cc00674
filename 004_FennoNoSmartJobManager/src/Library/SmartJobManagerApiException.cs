/*
 * Signals an API failure and carries the HTTP status code and an optional error body. It derives
 * from SmartJobManagerException, so a handler for that base type catches it too.
 */
using FennoNo.SmartJobManager.Library.ApiModels;
using System;
using System.Net;
using System.Runtime.Serialization;

namespace FennoNo.SmartJobManager.Library
{
    [Serializable]
    public class SmartJobManagerApiException : SmartJobManagerException
    {
        public HttpStatusCode StatusCode { get; set; }

        public ErrorResponse ErrorResponse { get; set; }

        /// <summary>
        /// Only this constructor sets StatusCode and ErrorResponse. The other constructors leave
        /// StatusCode at its default of zero and ErrorResponse null.
        /// </summary>
        public SmartJobManagerApiException(string message, HttpStatusCode status, ErrorResponse errorResponse = null)
            : base(message)
        {
            this.StatusCode = status;
            ErrorResponse = errorResponse;
        }

        public SmartJobManagerApiException() : base() { }

        public SmartJobManagerApiException(string message) : base(message) { }

        public SmartJobManagerApiException(string message, Exception innerException) : base(message, innerException) { }

        protected SmartJobManagerApiException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
