using System;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiCaller
{
    public class JsonContent : StringContent
    {
        public JsonContent(object data) : base(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json")
        {
        }
    }

    public class AccessToken
    {
        private readonly DateTime _issued = DateTime.Now;

        [JsonProperty("access_token")]
        public string AccessTokenString { get; set; }

        [JsonProperty("expires_in")]
        public int ExpiresIn { get; set; }

        [JsonIgnore]
        public bool IsExpired => DateTime.Now >= _issued.AddSeconds(ExpiresIn);
    }
}
