using System;
using System.Net.Sockets;
using System.Threading;
namespace com.calvidor.safe.tcplink.api
{
	// TCP connections must have a timeout value.
	class TimeOutSocket
	{
		private static ManualResetEvent TimeoutObject = new ManualResetEvent(false);
		private static Exception socketexception;
		private static bool IsConnectionSuccessful = false;

        internal static TcpClient Connect(string ip, int port, int timeoutMSec)
        {
            TimeoutObject.Reset();
            socketexception = null;
            IsConnectionSuccessful = false;
            TcpClient tcpclient = new TcpClient();
            System.Net.IPAddress[] ipAdds = System.Net.Dns.GetHostAddresses(ip);
            string hostAddress = string.Empty;
            foreach (System.Net.IPAddress ipAdd in ipAdds)
                if (ipAdd.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    hostAddress = ipAdd.ToString();
                    break;
                }
            if (hostAddress == string.Empty) throw new System.Exception("IP address not found: host=" + ip);
            tcpclient.BeginConnect(hostAddress, port, new AsyncCallback(CallBackMethod), tcpclient);
            if (TimeoutObject.WaitOne(timeoutMSec, false))
            {
                if (IsConnectionSuccessful)
                {
                    return tcpclient;
                }
                else
                {
                    throw socketexception;
                }
            }
            else
            {
                tcpclient.Close();
                throw new TimeoutException("Connection timed out.");
            }
        }

		private static void CallBackMethod(IAsyncResult asyncresult)
		{
			try
			{
				IsConnectionSuccessful = false;
				TcpClient tcpclient = asyncresult.AsyncState as TcpClient;

				if (tcpclient.Client != null)
				{
					tcpclient.EndConnect(asyncresult);
					IsConnectionSuccessful = true;
				}
			}
			catch (Exception exc)
			{
				IsConnectionSuccessful = false;
				socketexception = exc;
			}
			finally
			{
				TimeoutObject.Set();
			}
		}
	}
}
