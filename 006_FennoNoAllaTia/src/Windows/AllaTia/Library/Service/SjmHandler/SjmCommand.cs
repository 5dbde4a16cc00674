/*
 * JSON contracts for the print-job exchange. PrintRequest describes a job, and SjmResponse carries
 * the result as a RejectReason with optional project and user data. ExternalServerInfo holds a
 * server address, port and ServerSource and has no JSON attributes.
 */
using FennoNo.AllaTia.Library;
using static FennoNo.AllaTia.Library.ApiModels.FennoNoJob;
using Newtonsoft.Json;
using System;

namespace FennoNo.AllaTia.Windows.AllaTia.Library.Service.SjmHandler
{
	public class PrintRequest
	{
		[JsonProperty("FbJob")]
		public bool FbJob { get; set; }

		[JsonProperty("jobName")]
		public string JobName { get; set; }

		[JsonProperty("pageCount")]
		public int PageCount { get; set; }
		[JsonProperty("colorCount")]
		public int ColorCount { get; set; }
		[JsonProperty("paper")]
		public int Paper { get; set; }

		/// <summary>
		/// Nullable, so a request can leave duplex unspecified instead of forcing true or false.
		/// </summary>
		[JsonProperty("duplex")]
		public Boolean? Duplex { get; set; }

		[JsonProperty("copies")]
		public int Copies { get; set; }
	}

	public class SjmResponse
	{
		[JsonProperty("result")]
		public RejectReason Result { get; set; }

		/// <summary>
		/// Nullable, like UserId, so a response may carry no project or user.
		/// </summary>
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

	public class ExternalServerInfo
	{
		public string ServerAddress { get; set; }
		public int Port { get; set; }
		public ServerSource ServerSource { get; set; }
	}
}
