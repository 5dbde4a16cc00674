using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using FennoNo.CSharp.Library.IPP.Shared.Models.Requests;

namespace FennoNo.CSharp.Library.IPP.Shared
{
    /// <summary>
    /// Wrapper to handle sending job to ipp server.
    /// </summary>
    public class Connection : IDisposable
    {
        #region Private fields

        private HttpClient _client;

        #endregion
        protected bool Disposed { get; private set; }

        #region Constructor

        /// <summary>
        /// Default initialization of Connection class object.
        /// </summary>
        public Connection()
        {
            _client = new HttpClient();
        }

        /// <summary>
        /// Define your own HttpClient for Connection class object to use.
        /// </summary>
        /// <param name="customClient"></param>
        public Connection(HttpClient customClient)
        {
            // The supplied client is disposed together with this Connection.
            _client = customClient;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Send data using IPP
        /// </summary>
        /// <param name="address">
        /// Valid address of printer endpoint in format:
        /// IPP://printer-name
        /// </param>
        /// <param name="req">Fullfilled object of base IPP request</param>
        /// <param name="data">Stream of data that should be printed on the printer</param>
        public void SendData(string address, Request req, Stream data)
        {
            //Usually, the address is provided with protocol “ipp://”; however,
            //FennoNo server accepts http or https protocol as well
            address = Regex.Replace(address, "^ipp", "http", RegexOptions.IgnoreCase);

            using (var attributes = new MemoryStream(req.Serialize()))
            {
                // The encoded request goes ahead of the document in the body; the data stream is
                // not disposed in this method.
                var content = new StreamContent(new MergedStream(new Stream[] { attributes, data }));
                content.Headers.Add("Content-Type", "application/ipp");
                var ippResponse = string.Empty;
                try
                {
                    // Blocks on the task; transport failures arrive as AggregateException and are
                    // wrapped below.
                    var response = _client.PostAsync(address, content).Result;
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new IppException("Request to printer failed");
                    }

                    ippResponse = response.Content.ReadAsStringAsync().Result;
                    // The job counts as accepted only if this attribute name appears in the
                    // response text.
                    if (!ippResponse.Contains("job-state-reasons"))
                        throw new IppException("Job not accepted by the printer");
                }
                catch (Exception e)
                {
                    // Also catches the IppExceptions thrown above, so every failure reaches the
                    // caller wrapped once more; ippResponse stays empty unless the body was read.
                    throw new IppException("Failed to send job, Ipp response " + ippResponse + ".", e);
                }
            }
        }
        #endregion

        #region IDisposable implementation

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing.
            if (Disposed)
                return;
            if (disposing)
            {
                _client?.Dispose();
            }
            Disposed = true;
        }

        ~Connection()
        {
            // Passes false so the finalizer never touches the managed client.
            Dispose(false);
        }
        #endregion
    }
}
