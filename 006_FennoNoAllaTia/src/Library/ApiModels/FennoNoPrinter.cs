using Newtonsoft.Json;
using SnmpSharpNet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;

namespace FennoNo.AllaTia.Library.ApiModels
{
    /// <summary>
    /// Class representing a printer model.
    /// </summary>
    public class FennoNoPrinter
    {
        protected static readonly log4net.ILog Log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Gets or sets the Printer ID.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the Printer Name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the Printer State.
        /// </summary>
        public string State { get; set; }

        /// <summary>
        /// Gets or sets the Printer State/Type.
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets the Printer IPAddress.
        /// </summary>
        public string IpAddress { get; set; }

        /// <summary>
        /// Gets or sets the Printer Serial Number.
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// Gets or sets the Printer Brand.
        /// </summary>
        public string Brand { get; set; }

        /// <summary>
        /// Gets or sets the Printer Model.
        /// </summary>
        public string Model { get; set; }

        /// <summary>
        /// Gets or sets the Printer Notes.
        /// </summary>
        public string Notes { get; set; }

        /// <summary>
        /// Gets or sets the Printer Location.
        /// </summary>
        public string Location { get; set; }

        /// <summary>
        /// Gets or sets the Printer Mac.
        /// </summary>
        public string Mac { get; set; }

        /// <summary>
        /// Printer states.
        /// </summary>
        public enum States
        {
            /// <summary>
            /// Active printer - created in remote server.
            /// </summary>
            Active,

            /// <summary>
            /// Active printer - created locally in AllaTia.
            /// </summary>
            Local,

            /// <summary>
            /// Unknown printer not found in remote server.
            /// </summary>
            Offline,

            /// <summary>
            /// Printer created via add command.
            /// </summary>
            Monitored,

            /// <summary>
            /// Outstanding issue.
            /// </summary>
            WithIssue
        }

        /// <summary>
        /// Created by the backup-printer constructor with the "public" community. It stays null for
        /// instances made by the parameterless constructor.
        /// </summary>
        SimpleSnmp snmp = null;
        /// <summary>
        /// Each constant is a comma-separated list of fallback OIDs tried in order. The whole
        /// constant string is also the key in the query result.
        /// </summary>
        private const string OidModel = ".1.3.6.1.2.1.25.3.2.1.3.1,.1.3.6.1.4.1.11.2.4.3.1.12.1.2.78,.1.3.6.1.2.1.1.1.0";
        private const string OidMAC = ".1.3.6.1.2.1.2.2.1.6.1,.1.3.6.1.2.1.2.2.1.6.2";
        private const string OidSerialNumber = ".1.3.6.1.2.1.43.5.1.1.17.1,.1.3.6.1.4.1.1248.1.2.2.1.1.1.5.1";
        /// <summary>
        /// Constructor for Backup Printers
        /// </summary>
        public FennoNoPrinter(string printerIp, States state)
        {
            // Stores the enum name in lower case, so States.Monitored becomes "monitored".
            Type = state.ToString().ToLowerInvariant();
            IpAddress = printerIp;

            snmp = new SimpleSnmp(IpAddress, "public");

            try
            {
                // Throws unless all three groups return a value. Any missing value therefore goes
                // to the catch block below.
                var queryResult = SNMPPrinterQuery(new[] { OidModel, OidMAC, OidSerialNumber });

                if (queryResult != null)
                {
                    if (queryResult.TryGetValue(OidModel, out string result))
                    {
                        Model = result;
                        // Brand is the text before the first space. For example, "ABC Series 5"
                        // gives "ABC", and a model with no space is used whole.
                        int spaceIndex = Model.IndexOf(' ');
                        Brand = spaceIndex >= 0 ? Model.Substring(0, spaceIndex) : Model;
                    }

                    if (queryResult.TryGetValue(OidMAC, out result))
                    {
                        // Spaces in the returned text become dashes, so "00 1A 2B" becomes
                        // "00-1A-2B".
                        Mac = result.Replace(' ', '-');
                    }

                    if (queryResult.TryGetValue(OidSerialNumber, out result))
                    {
                        SerialNumber = result;
                    }

                    Name = $"Backup Printer {Model} [{SerialNumber}]";
                }
            }
            catch (Exception e)
            {
                // Any SNMP failure or missing value clears every queried field to empty, not null,
                // and names the printer by its IP instead.
                Log.Warn($"Error while querying the printer via SNMP: {e.Message}");

                Model = Brand = SerialNumber = Mac = string.Empty;
                Name = $"Backup Printer {IpAddress}";
            }
        }

        /// <summary>
        /// Constructor for Static Deserialization
        /// </summary>
        public FennoNoPrinter() { }

        /// <summary>
        /// Queries each comma group over SNMPv1 and keeps the first non-empty reply per group,
        /// keyed by the full group string. A group string passed twice makes Add throw.
        /// </summary>
        protected Dictionary<string, string> SNMPPrinterQuery(string[] oids)
        {
            var results = new Dictionary<string, string>();

            foreach (string oidList in oids)
            {
                string[] split = oidList.Split(',');
                foreach (var oid in split)
                {
                    var result = snmp.Get(SnmpVersion.Ver1, new[] { oid.Trim() });

                    if (result != null && result.TryGetValue(new Oid(oid.Trim()), out AsnType value))
                    {
                        if (!string.IsNullOrEmpty(value.ToString()))
                        {
                            results.Add(oidList, value.ToString());
                            break;
                        }
                    }
                }
            }

            // The value 3 matches the three groups the constructor passes. Fewer answered groups
            // means the printer is treated as unreadable.
            if (results.Count < 3)
            {
                throw new Exception("Missing SNMP values from the printer");
            }

            return results;
        }
    }
}
