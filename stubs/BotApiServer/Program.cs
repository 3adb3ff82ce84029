// Stand-in for Telegram's Bot API server, as a console program:
//   mono BotApiServer.exe <port> <server.pfx> <bot token> [<bot token> ...]
// Point proxy.ini at 127.0.0.1:<port> (ManualProxy=1, Type=0) and trust the CA of make-cert.sh.
using System;
using System.Linq;
using System.Threading;

namespace BotApiServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: BotApiServer <port> <server.pfx> <bot token> [<bot token> ...]");
                return 2;
            }
            var server = new Server(int.Parse(args[0]), args[1], args.Skip(2));
            server.Start();
            Console.WriteLine($"Bot API stand-in on 127.0.0.1:{server.Port}, bots: {string.Join(", ", server.BotUsernames)}");
            Console.Out.Flush();
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
