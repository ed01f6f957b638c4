// The host stand-in's entry point: Host <data folder> [script file]; without a script file the
// commands come from standard input.
using System;
using System.IO;

namespace PrisaDex.HostStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1 || args.Length > 2)
            {
                Console.Error.WriteLine("usage: Host <data folder> [script file]");
                return 2;
            }

            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            using var host = new HostApp(args[0], Console.Out);
            host.Start();
            var input = args.Length == 2 ? File.OpenText(args[1]) : Console.In;
            var failures = host.Run(input);
            return failures == 0 ? 0 : 1;
        }
    }
}
