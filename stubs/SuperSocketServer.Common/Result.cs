// Stand-in for the maker's SuperSocketServer.Common library, which no registry serves: only the
// reply that the SCADA server sends for each command.
namespace SuperSocketServer.Common
{
    public class Result
    {
        public bool success { get; set; }

        public string message { get; set; }

        /// <summary>
        /// Read back by Newtonsoft.Json as a string for a JSON string and as a JObject (whose
        /// ToString gives its JSON text) for a JSON object.
        /// </summary>
        public object result { get; set; }
    }
}
