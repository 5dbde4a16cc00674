/*
 * Data shapes exchanged with the server: jobs with their facts and reject reason, users, printers,
 * queues, client registration, job state updates and job release requests and results. Json.NET
 * maps properties by name, so the lower-case job properties are the JSON keys as written. Enums
 * without a converter go over the wire as numbers, UpdateJobState.State as its name.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace FennoNo.AllaTia.Library.ApiModels
{
    /// <summary>
    /// A job as the server knows it (client jobs and accounting jobs).
    /// </summary>
    public class FennoNoJob
    {
        /// <summary>
        /// Same numbers as the Smart Job Manager's print results: DontReject is Printed.
        /// </summary>
        public enum RejectReason
        {
            /// <summary>
            /// The order fixes the numbers, from 0 for DontReject to 8 for NoInformation, and those
            /// numbers are what gets serialized.
            /// </summary>
            DontReject,
            Color,
            Simplex,
            Quota,
            Credit,
            CreditAndQuota,
            OfflinePrinting,
            Deleted,
            NoInformation
        }

        /// <summary>
        /// Lower-case names are used unchanged as JSON keys.
        /// </summary>
        public int? id { get; set; }
        public string queue { get; set; }
        public string owner { get; set; }
        public string computer { get; set; }
        public string name { get; set; }
        public long size { get; set; }
        public string uuid { get; set; }
        /// <summary>
        /// Lpm fills it in UTC.
        /// </summary>
        public DateTime timestamp { get; set; }
        public string localPrinterName { get; set; }
        public int? printerId { get; set; }
        public int? projectId { get; set; }
        public string accountReference { get; set; }
        /// <summary>
        /// Null when no reason is known; otherwise it is written as its number.
        /// </summary>
        public RejectReason? reasonForRejection { get; set; }
        public JobInfo jobInfo { get; set; }
    }

    /// <summary>
    /// Facts read from the job data; null when unknown.
    /// </summary>
    public class JobInfo
    {
        /// <summary>
        /// JobParser sets both counts only when it found pages and a render mode, e.g. 4 pages in
        /// COLOR give ColorCount 4 and MonoCount 0.
        /// </summary>
        public int? ColorCount { get; set; }
        public int? MonoCount { get; set; }
        public int? Paper { get; set; }
        /// <summary>
        /// JobParser writes 1 for DUPLEX=ON and 0 for any other value.
        /// </summary>
        public int? Duplex { get; set; }
        public int? Copies { get; set; }
    }

    public class User
    {
        public int Id { get; set; }
    }

    public class FennoNoUsers
    {
        public int Count { get; set; }
        public List<User> Users { get; set; }
    }

    public class FennoNoPrinters
    {
        public int Count { get; set; }
        public FennoNoPrinter[] Printers { get; set; }
    }

    public class FennoNoQueue
    {
        public bool Private { get; set; }
    }

    /// <summary>
    /// The server configuration (GET /api/v3/server/config).
    /// </summary>
    public class ServerInfo
    {
    }

    public class ClientInfoRequest
    {
        public string ClientName { get; set; }
        public string SoftwareId { get; set; }
        public string SoftwareVersion { get; set; }
        public string Scope { get; set; }
    }

    public class ClientInfoResponse
    {
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
    }

    public class UpdateJobState
    {
        public enum JobState
        {
            SENDING,
            FINISHED,
            FAILED,
            UNRECOVERED_FAIL
        }

        public UpdateJobState(JobState state, string message)
        {
            State = state;
            Message = message;
        }

        /// <summary>
        /// The converter writes the member name, e.g. "UNRECOVERED_FAIL", so renaming a member
        /// changes the value sent.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public JobState State { get; set; }

        public string Message { get; set; }
    }

    /// <summary>
    /// The server's request to print a stored job (UDP SendJobToPrinter packet).
    /// </summary>
    public class ReleaseJob
    {
        public string Uuid { get; set; }
        public int JobID { get; set; }
        public string UserSessionId { get; set; }
        public string Ip { get; set; }
        public int Port { get; set; }
        public string Queue { get; set; }
        public PrintDevice.PrintingProtocols Protocol { get; set; }
        public string IppAddressTemplate { get; set; }
        /// <summary>
        /// One PJL line per element.
        /// </summary>
        public string[] Pjl { get; set; }
        public bool DeleteAfterPrint { get; set; }
    }

    public class FinishJobRelease
    {
        public enum ReleaseResult
        {
            /// <summary>
            /// Serialized as numbers, 0 for Success.
            /// </summary>
            Success,
            JobNotFound,
            Failure
        }

        public ReleaseResult Result { get; set; }
    }
}
