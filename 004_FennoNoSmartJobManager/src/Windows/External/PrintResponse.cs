/*
 * JSON reply serialized by MessagingManager.SendPrintResponse. The attribute names set the wire
 * keys, and the nullable project and user ids can carry null.
 */
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Windows.External
{
	public class PrintResponse
	{
		[JsonProperty("result")]
		public PrintResult Result { get; set; }

		[JsonProperty("projectId")]
		public int? ProjectId { get; set; }

		[JsonProperty("accountReference")]
		public string AccountReference { get; set; }

		[JsonProperty("accountType")]
		public string AccountType { get; set; }

		[JsonProperty("userId")]
		public int? UserId { get; set; }

		[JsonProperty("userName")]
		public string UserName { get; set; }

		[JsonProperty("isOnline")]
		public bool IsOnline { get; set; }
	}
}
