// Stand-in for the remote services that part 006's HTTP clients call (AI service with its signed-URL blob storage,
// study service, discovery, organization/portal, identity settings, licences, idea hub): reads the command line and
// serves them on 127.0.0.1 until the process is stopped.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ServiceStandIn
{
    public static class Program
    {
        private const string Usage =
            "ServiceStandIn --port <port> --organization <name> --tenant <name> [--tenant <name>]... " +
            "[--project <name>]... [--user <e-mail>] [--data <blob folder>]";

        public static int Main(string[] args)
        {
            var options = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                if (!args[i].StartsWith("--"))
                {
                    break;
                }

                var name = args[i].Substring(2);
                if (!options.ContainsKey(name))
                {
                    options[name] = new List<string>();
                }

                options[name].Add(args[i + 1]);
            }

            string One(string name) => options.TryGetValue(name, out var values) ? values.Last() : null;
            List<string> All(string name) => options.TryGetValue(name, out var values) ? values : new List<string>();

            if (!int.TryParse(One("port"), out var port) || One("organization") == null || All("tenant").Count == 0)
            {
                Console.Error.WriteLine("Usage: " + Usage);
                return 2;
            }

            var server = new StandInServer(port, One("organization"), All("tenant"), All("project"), One("user"), One("data"));
            server.Start();
            Console.WriteLine($"Service stand-in listening on {server.BaseUrl} (blobs in {server.DataFolder})");
            Console.WriteLine($"  AI service:    {server.BaseUrl}{{organization}}/{{tenant}}/aifabric_");
            Console.WriteLine($"  Study service: {server.BaseUrl}{{organization}}/{{tenant}}/taskmining_");
            Console.WriteLine($"  Discovery:     {server.BaseUrl}discovery_/   Portal/organization: {server.BaseUrl}portal_/");
            Console.WriteLine($"  Identity:      {server.BaseUrl}identity_/   Licences: {server.BaseUrl}license_/   Idea hub: {server.BaseUrl}automationhub_/");
            Console.WriteLine($"  Analyzer gateway: {server.BaseUrl}analyzer_/");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
