using System.IO;
using Newtonsoft.Json;

namespace AllaTia.FallBackSettings
{
    /// <summary>
    /// The printer the user chose last, kept as JSON.
    /// </summary>
    public class PrinterSettings
    {
        public string PrinterAddress { get; set; }

        public void SaveAsJsonTo(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(this));
        }
    }
}
