/*
 * Data shapes for API calls: the OAuth2 token answer with its expiry check, a JSON request body
 * and the error body.
 */
using System;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

namespace FennoNo.AllaTia.Library.ApiCaller
{
    /// <summary>
    /// OAuth2 token answer of api/auth/token.
    /// </summary>
    public class AccessToken
    {
        /// <summary>
        /// Set when the object is created, so expiry counts from when the token answer was read,
        /// not from when the server issued it.
        /// </summary>
        private readonly DateTime _issued = DateTime.Now;

        [JsonProperty("access_token")]
        public string AccessTokenString { get; set; }

        [JsonProperty("token_type")]
        public string TokenType { get; set; }

        [JsonProperty("expires_in")]
        public int ExpiresIn { get; set; }

        /// <summary>
        /// E.g. expires_in 3600 makes the token expired one hour after creation.
        /// </summary>
        [JsonIgnore]
        public bool IsExpired => DateTime.Now >= _issued.AddSeconds(ExpiresIn);
    }

    public class JsonContent : StringContent
    {
        /// <summary>
        /// Json.NET serializes the object and the body is sent as UTF-8 with type application/json.
        /// </summary>
        public JsonContent(object data) : base(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json")
        {
        }
    }

    /// <summary>
    /// Error body of a failed API call.
    /// </summary>
    public class FennoNoError
    {
        public string Message { get; set; }
        public object Data { get; set; }
    }
}
