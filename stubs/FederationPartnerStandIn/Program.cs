// Federation partner stand-in (see Partner.cs): a partner server on 127.0.0.1, driven by typed commands.
// Usage: FederationPartnerStandIn.exe --pfx FILE --password PW --port N --server 127.0.0.1:PORT [--server-name NAME]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace FederationPartnerStandIn
{
    public static class Program
    {
        private const string Help = @"commands (F = partner user user@domain, L = local user user@domain, C = Call-ID or its number):
  subscribe F L [EXPIRES] | refresh C EXPIRES | unsubscribe C | presence F open|closed [away|busy]
  invite F L | message C TEXT | typing C | bye C | dialogues | quit";

        public static int Main(string[] args)
        {
            var opt = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2) { opt[args[i].TrimStart('-')] = args[i + 1]; }
            if (!opt.ContainsKey("pfx") || !opt.ContainsKey("server"))
            {
                Console.Error.WriteLine("usage: FederationPartnerStandIn.exe --pfx FILE --password PW --port N --server 127.0.0.1:PORT [--server-name NAME]");
                return 2;
            }
            var certificate = new X509Certificate2(opt["pfx"], opt.TryGetValue("password", out var pw) ? pw : "", X509KeyStorageFlags.Exportable);
            var server = opt["server"].Split(':');
            var calls = new List<string>();
            using (var partner = new Partner(certificate, new IPEndPoint(IPAddress.Loopback, int.Parse(opt.TryGetValue("port", out var port) ? port : "0")),
                new IPEndPoint(IPAddress.Parse(server[0]), int.Parse(server[1])), opt.TryGetValue("server-name", out var name) ? name : server[0]))
            {
                partner.Print += Console.WriteLine;
                Console.WriteLine("federation partner stand-in on " + partner.Local);
                Console.WriteLine(Help);
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    var p = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    try
                    {
                        string call = p.Length > 1 ? (int.TryParse(p[1], out int n) && n < calls.Count ? calls[n] : p[1]) : null;
                        switch (p.Length > 0 ? p[0] : "")
                        {
                            case "subscribe": calls.Add(partner.Subscribe(p[1], p[2], p.Length > 3 ? int.Parse(p[3]) : 600)); Console.WriteLine("call " + (calls.Count - 1)); break;
                            case "refresh": partner.Refresh(call, int.Parse(p[2])); break;
                            case "unsubscribe": partner.Refresh(call, 0); break;
                            case "presence": partner.SetPresence(p[1], p[2], p.Length > 3 ? p[3] : ""); break;
                            case "invite": calls.Add(partner.Invite(p[1], p[2])); Console.WriteLine("call " + (calls.Count - 1)); break;
                            case "message": partner.Message(call, string.Join(" ", p.Skip(2))); break;
                            case "typing": partner.Typing(call); break;
                            case "bye": partner.Bye(call); break;
                            case "dialogues":
                                foreach (var d in partner.Dialogues) { Console.WriteLine($"{d.CallId} {d.LocalUri} - {d.RemoteUri} {d.Event}"); }
                                break;
                            default: Console.WriteLine(Help); break;
                        }
                    }
                    catch (Exception ex) { Console.WriteLine("ERROR " + ex.GetBaseException().Message); }
                }
            }
            return 0;
        }
    }
}
