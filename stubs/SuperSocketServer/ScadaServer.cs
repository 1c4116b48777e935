// Stand-in for the wind-farm SCADA server that LTSCADAApi talks to; the real one commands the
// turbines' lower computers and is not rebuilt here. It answers each command from what the client
// sent, with tags kept in memory. Start: dotnet run -- PORT USER PASSWORD [ONLINE_ID ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SuperSocketServer.Common;

namespace SuperSocketServer
{
    public class ScadaServer
    {
        private readonly TcpListener listener;
        private readonly string user, password;
        private readonly HashSet<string> onlineIds;
        private readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        private string[] model;

        public ScadaServer(int port, string user, string password, IEnumerable<string> onlineIds)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            this.user = user;
            this.password = password;
            this.onlineIds = new HashSet<string>(onlineIds);
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = await listener.AcceptTcpClientAsync(); }
                    catch (Exception) { return; }
                    _ = Task.Run(() => Serve(client));
                }
            });
        }

        public void Stop() => listener.Stop();

        private void Serve(TcpClient client)
        {
            var utf8 = new UTF8Encoding(false);
            using (client)
            using (var reader = new StreamReader(client.GetStream(), utf8))
            using (var writer = new StreamWriter(client.GetStream(), utf8) { NewLine = "\r\n", AutoFlush = true })
            {
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        Console.WriteLine(line);
                        writer.WriteLine(JsonConvert.SerializeObject(Answer(line)));
                    }
                }
                catch (IOException) { }
            }
        }

        private Result Answer(string line)
        {
            JObject cmd;
            try { cmd = JObject.Parse(line); }
            catch (JsonException e) { return Fail("not a JSON command: " + e.Message); }

            lock (tags)
            {
                switch ((int?)cmd["_type"])
                {
                    case 11:
                        return (string)cmd["_user"] == user && (string)cmd["_password"] == password
                            ? Ok(null) : Fail("wrong user or password");
                    case 6:
                        return Ok(null);
                    case 7:
                        model = new[] { (string)cmd["_ProductLineName"], (string)cmd["_ProductName"], (string)cmd["_WorkStationName"] };
                        return Ok(null);
                    case 5:
                        tags[(string)cmd["_Name"]] = (string)cmd["_FormatValue"];
                        return Ok(null);
                    case 49:
                        return tags.TryGetValue((string)cmd["_Name"], out var value) ? Ok(value) : Fail("no tag " + cmd["_Name"]);
                    case 15:
                        foreach (var pair in ((JObject)cmd["_paraMPairs"]).Properties())
                            tags[pair.Name] = (string)pair.Value;
                        return Ok(null);
                    case 2:
                        return Ok(cmd["_Index"].Select(id => (string)id).Where(tags.ContainsKey).ToDictionary(id => id, id => tags[id]));
                    case 10:
                        tags.Clear();
                        model = null;
                        return Ok(null);
                    case 12:
                        if (string.IsNullOrEmpty((string)cmd["_topic"])) return Fail("empty MQTT topic");
                        Console.WriteLine("MQTT " + cmd["_topic"] + ": " + cmd["_value"]);
                        return Ok(null);
                    case 9:
                        return Ok(cmd["_paraMPairs"].Select(id => (string)id).ToDictionary(id => id, id => onlineIds.Contains(id) ? 1 : 0));
                    default:
                        return Fail("unknown _type " + cmd["_type"]);
                }
            }
        }

        private static Result Ok(object result) => new Result { success = true, message = "", result = result };

        private static Result Fail(string message) => new Result { success = false, message = message };

        public static void Main(string[] args)
        {
            var server = new ScadaServer(int.Parse(args[0]), args[1], args[2], args.Skip(3));
            server.Start();
            Console.WriteLine("SCADA stand-in listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
