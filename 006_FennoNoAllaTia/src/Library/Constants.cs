/*
 * Holds system-wide constants: branding read lazily from a config.ini beside the executing
 * assembly, a cached uppercase host name, a fixed UDP port, dialog identifiers and scope lists.
 * The config and host-name values are stored in static fields on first access and reused
 * afterwards.
 */
using FennoNo.AllaTia.Library.ApiModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;

namespace FennoNo.AllaTia.Library
{
    /// <summary>
    /// class of universal constants for the whole system
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Null until Branding is first read; after that it is never reloaded.
        /// </summary>
        private static Dictionary<string, string> configSps = null;
		private static string _hostname;
		public static string Branding {
			get {
				if (configSps == null)
                {
					try
					{
                        // A missing file or a duplicate key (ToDictionary throws) lands in the
                        // catch, which stores empty Brand and BrandIcon so the file is not
                        // retried.
                        configSps = LoadConfigINI(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
                    }
                    catch(Exception)
                    {
                        configSps = new Dictionary<string, string>();
						configSps.Add("Brand", string.Empty);
						configSps.Add("BrandIcon", string.Empty);
					}
				}
				// A config.ini with no Brand line yields an empty string here.
				return configSps.TryGetValue("Brand", out var brand) ? brand : string.Empty;
			}
		}
		/// <summary>
		/// Hostname of the server
		/// </summary>
		public static string Hostname
        {
            get
            {
               // The invariant culture keeps the upper-casing independent of the machine locale.
               if(string.IsNullOrEmpty(_hostname))
                {
                    _hostname = Dns.GetHostName().ToUpper(CultureInfo.InvariantCulture);
                }

                return _hostname;
            }
        }

        internal static int UdpServicePort
        {
            get { return 11112; }
        }

        public static readonly string AlterFallbackPrintingDialog = "AlterFallbackPrintingDialog";
        public static readonly string LastUsedPrintersDialog = "LastUsedPrintersDialog";
        public static readonly string NoFbPrinterAvailable = "NoFbPrinterAvailable";

        /// <summary>
        /// A new array is built on every read, so a caller that changes it does not affect other
        /// callers.
        /// </summary>
        public static string[] FennoNoScopes { 
            get { 
                return new string[] { "print.services", "printers", "jobs", "print", "queues", "users" }; 
            } 
        }
        public static string[] CSScopes
        {
            get
            {
                return new string[] { "users" };
            }
        }
        /// <summary>
        /// Each line is split at the first '=' only, so a line Brand = "My=Co" gives the key Brand
        /// and the value My=Co once the quotes are trimmed. Lines without '=' are dropped.
        /// </summary>
        static private Dictionary<string, string> LoadConfigINI(string configDataPath)
        {
            return File.ReadAllLines(Path.Combine(configDataPath, "config.ini"))
                                            .Select(x => x.Split(new char[] { '=' }, 2))
                                            .Where(x => x.Length == 2)
                                            .ToDictionary(x => x[0].Trim(), x => x[1].Trim().Trim('"'));
        }
    }
}
