// Stand-in for the SafeTcpLink server, not the real one: the command line around SafeTcpLinkServer.
//   dotnet run --project stubs/SafeTcpLinkServer -- --port 7001 --user demo:secret --queue orders
// Commands on standard input, one a line: "async ID TEXT" and "push TOPIC RID TEXT".
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace com.calvidor.safe.tcplink.stubs
{
    public class Program
    {
        public static void Main(string[] args)
        {
            int port = 7001;
            Dictionary<string, string> users = new Dictionary<string, string>();
            List<string> queues = new List<string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--queue") queues.Add(args[i + 1]);
                else if (args[i] == "--user") users[args[i + 1].Split(':')[0]] = args[i + 1].Substring(args[i + 1].IndexOf(':') + 1);
                else throw new ArgumentException("unknown option: " + args[i]);
            }
            SafeTcpLinkServer server = new SafeTcpLinkServer(users, queues, Console.Out);
            Console.WriteLine("SafeTcpLink stand-in server listening on 127.0.0.1:" + server.start(port));
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] w = line.Split(' ', 4);
                if (w[0] == "async" && w.Length >= 3) server.sendAsyncMessage(w[1], Encoding.UTF8.GetBytes(line.Split(' ', 3)[2]));
                else if (w[0] == "push" && w.Length == 4) server.push(w[1], w[2], Encoding.UTF8.GetBytes(w[3]));
                else if (line.Trim().Length > 0) Console.WriteLine("commands: async ID TEXT | push TOPIC RID TEXT");
            }
            // Standard input closed: keep serving.
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
