/*
 * Data shapes for the site list the server returns. SitesServer wraps the sites with a count, and
 * each Site carries its status, name, description, address, license details and replication
 * details.
 */
using System;
using System.Collections.Generic;

namespace FennoNo.AllaTia.Windows.AllaTia.Library.ApiModels
{
    public class SitesServer
    {
        public List<Site> Sites { get; set; }
        public int Count { get; set; }
    }

    public class Licenses
    {
        public int embedded { get; set; }
    }

    public class Replications
    {
        public string status { get; set; }
        public string downloadStatus { get; set; }
        public DateTime lastDownloadedData { get; set; }
        public object lastReplicatedData { get; set; }
    }

    public class Site
    {
        public string status { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        /// <summary>
        /// ServerSettingsHelper splits this on ':' into host and port, so it must hold both parts.
        /// </summary>
        public string address { get; set; }
        public Licenses licenses { get; set; }
        public Replications replications { get; set; }
    }
}
