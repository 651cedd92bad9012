// Stand-in for the REST API's server records, which CgApiServer.Fetch loads from the address in the
// LoginServer setting: GET <prefix>servers/<name> answers the record of that name (Name, Ip, IpV6,
// Configurations with Type, Port, PortRange) from the data file, a JSON list of records read anew
// on every request; an unknown name gets 404.
//   ServerApi.exe http://127.0.0.1:47080/ servers.json
// Prints "ready" once it listens, then runs until it is killed.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ServerApiStandIn
{
    static class Program
    {
        static void Main(string[] args)
        {
            var prefix = args[0].EndsWith("/") ? args[0] : args[0] + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("ready");
            while (true)
            {
                var context = listener.GetContext();
                var path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
                JToken record = null;
                if (context.Request.HttpMethod == "GET" && path.Length == 2 && path[0] == "servers")
                {
                    var name = Uri.UnescapeDataString(path[1]);
                    record = JArray.Parse(File.ReadAllText(args[1]))
                        .FirstOrDefault(r => string.Equals((string)r["Name"], name, StringComparison.OrdinalIgnoreCase));
                }
                var body = Encoding.UTF8.GetBytes(record?.ToString() ?? "{\"error\":\"not found\"}");
                context.Response.StatusCode = record == null ? 404 : 200;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
