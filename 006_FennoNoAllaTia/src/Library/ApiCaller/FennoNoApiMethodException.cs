/*
 * Turns an HTTP error response into an exception. The status-and-body constructor stores the
 * status code and tries to read the body as a FennoNoError JSON object, keeping its Message and
 * Data. The overridden Message combines these values. An unparsable body is only logged, leaving
 * both values null.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Runtime.Serialization;

namespace FennoNo.AllaTia.Library.ApiCaller
{
    [Serializable]
    public class FennoNoApiMethodException : FennoNoApiException
    {
        public string ErrorMessage { get; private set; }
        [JsonIgnore]
        public object ErrorData { get; private set; }

        public FennoNoApiMethodException(HttpStatusCode errorCode, string body)
        {
            ErrorCode = errorCode;

            try
            {
                // A body of JSON null deserializes to null, so error.Message throws and ends in
                // the catch like malformed JSON.
                var error = JsonConvert.DeserializeObject<FennoNoError>(body);
                ErrorMessage = error.Message;
                ErrorData = error.Data;
            }
            catch
            {
                Log.Warn("Failed to deserialize error message from server");
                Log.Debug(body);
            }
        }

        /// <summary>
        /// With ErrorCode NotFound, ErrorMessage "x" and ErrorData null this starts "HTTP error:
        /// NotFound message: 'x' data: 'null'".
        /// </summary>
        public override string Message =>
            $"HTTP error: {ErrorCode} message: '{ErrorMessage}' data: '{JsonConvert.SerializeObject(ErrorData)}' {base.Message}";

        public FennoNoApiMethodException()
        {
        }

        public FennoNoApiMethodException(string message) : base(message)
        {
        }

        public FennoNoApiMethodException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected FennoNoApiMethodException(
            SerializationInfo info,
            StreamingContext context) : base(info, context)
        {
        }
    }
}
