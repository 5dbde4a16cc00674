/*
 * Base exception for the API caller exceptions. It extends SpsException with an HTTP status code
 * and an ExceptionType, both settable after construction. It also has a lazily created log4net
 * logger that derived types use, as FennoNoApiMethodException does when an error body cannot be
 * parsed.
 */
using log4net;
using FennoNo.AllaTia.Library.Service;
using System;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;

namespace FennoNo.AllaTia.Library.ApiCaller
{
    [Serializable]
    public class FennoNoApiException : SpsException
    {
        /// <summary>
        /// Unknown is the first member, so an exception whose Type is never assigned reports
        /// Unknown.
        /// </summary>
        public enum ExceptionType
        {
            Unknown,
            InvalidToken
        }

        /// <summary>
        /// No constructor in this class assigns it, so it is 0 unless a subclass constructor or the
        /// caller sets it.
        /// </summary>
        public HttpStatusCode ErrorCode { get; set; }
        public ExceptionType Type { get; set; }

        private static ILog _log;
        /// <summary>
        /// The logger is created on first use and shared by all derived exceptions. DeclaringType
        /// here is FennoNoApiException.
        /// </summary>
        protected static ILog Log => _log ?? (_log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType));

        public FennoNoApiException()
        {
        }

        public FennoNoApiException(string message) : base(message)
        {
        }

        public FennoNoApiException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected FennoNoApiException(
            SerializationInfo info,
            StreamingContext context) : base(info, context)
        {
        }
    }
}
