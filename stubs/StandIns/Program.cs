// Starts the stand-ins for the secure-management server and the machine's controller.
// Usage: StandIns <port> <serial>[,<serial>...] [roll-call period in ms]
using System;
using System.Linq;
using System.Threading;

namespace StandIns
{
    class Program
    {
        static void Main(string[] args)
        {
            var l_serials = args[1].Split(',').Select(uint.Parse).ToArray();
            new ServerStandIn(int.Parse(args[0]), l_serials, args.Length > 2 ? uint.Parse(args[2]) : 1000).Start();
            new ControllerStandIn().Start();
            Console.WriteLine("stand-ins are up: server on 127.0.0.1:" + args[0] + ", controller on 127.0.0.1:" + ControllerStandIn.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
