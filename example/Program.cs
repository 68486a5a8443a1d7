// Connects, sends TEXT to the saclet "Echo" as a compressed and encrypted sync request, prints the
// reply and disconnects:
//   dotnet run --project example -- HOST PORT ID PASSWORD TEXT [-DApiLogLevel=DEBUG] [-DTraceSafeTcpLinkApi=y]
// Arguments starting with -D are left to SafeTcpLinkApi, which reads them from the command line.
using System;
using System.Linq;
using System.Text;
using com.calvidor.safe.tcplink.api;

public class Program
{
    public static int Main(string[] argv)
    {
        string[] args = argv.Where(a => !a.StartsWith("-D")).ToArray();
        if (args.Length != 5)
        {
            Console.Error.WriteLine("usage: HOST PORT ID PASSWORD TEXT");
            return 2;
        }
        SafeTcpLinkApi api = new SafeTcpLinkApi(args[0], int.Parse(args[1]));
        api.connect(args[2], args[3], 10);
        byte[] reply = api.sendSyncRequest("Echo", true, true, Encoding.UTF8.GetBytes(args[4]), 10);
        Console.WriteLine("Echo replied: " + Encoding.UTF8.GetString(reply));
        api.disconnect();
        return 0;
    }
}
