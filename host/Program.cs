/*
 * Picks a verb by the first argument and runs it with the whole argument array, returning its exit
 * code. Each verb's Run skips args[0] itself; a missing or unknown verb prints the usage to
 * standard error and exits with 2.
 */
using System;

namespace AtlasHost
{
    /// <summary>Example host: `AtlasHost &lt;verb&gt; [settings]`, one verb per plug-in, each in its own file.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no arguments the empty string matches no verb and falls to the usage message.
            switch (args.Length > 0 ? args[0] : "")
            {
                case "sipb2bua": return SipB2BuaVerb.Run(args);
                case "broadsoft": return BroadsoftVerb.Run(args);
                case "fssippbx": return FsSipPbxVerb.Run(args);
                case "fsinternalpbx": return FsInternalPbxVerb.Run(args);
                case "federation": return FederationVerb.Run(args);
                case "fsgateway": return FsGatewayPbxVerb.Run(args);
                default:
                    Console.Error.WriteLine("usage: AtlasHost <verb> [settings]; verbs: sipb2bua, broadsoft, fssippbx, fsinternalpbx, fsgateway, federation");
                    return 2;
            }
        }
    }
}
