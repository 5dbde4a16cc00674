namespace AllaTia.FallBackSettings.Models
{
    /// <summary>
    /// The service's request to show a dialog (JSON on SpsFallBackNotification).
    /// </summary>
    public class FallbackWindowMessage
    {
        public string DialogToShow { get; set; }
        public string JobName { get; set; }
    }

    /// <summary>
    /// A printer of the last-used list (printers.csv) with its availability.
    /// </summary>
    public class FennoNoPrinter
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string IpAddress { get; set; }
        public string Location { get; set; }
        public bool IsLocationEmpty { get; set; }
        public bool IsSelected { get; set; }
        public bool IsActive { get; set; }
        public string Status { get; set; }
    }
}
