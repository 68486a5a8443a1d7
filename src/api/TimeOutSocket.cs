/*
 * Opens a TCP connection to the first IPv4 address of a host within a time limit. Connect creates
 * a fresh instance for each call and starts an asynchronous connect. Its callback records success
 * or the exception and then signals the event. Connect waits on that event for up to timeoutMSec
 * and then returns the client, closes it and rethrows the recorded exception, or closes it and
 * throws TimeoutException.
 */
using System;
using System.Net.Sockets;
using System.Threading;
namespace com.calvidor.safe.tcplink.api
{
	// TCP connections must have a timeout value.
	class TimeOutSocket
	{
		// Each connect attempt has its own event and result, so a late callback of one attempt
		// never signals another.
		private ManualResetEvent TimeoutObject = new ManualResetEvent(false);
		private Exception socketexception;
		private bool IsConnectionSuccessful = false;

        internal static TcpClient Connect(string ip, int port, int timeoutMSec)
        {
            TimeOutSocket s = new TimeOutSocket();
            // Resolves a host name or an address literal; only the first IPv4 result is used and
            // IPv6 results are skipped.
            System.Net.IPAddress[] ipAdds = System.Net.Dns.GetHostAddresses(ip);
            string hostAddress = string.Empty;
            foreach (System.Net.IPAddress ipAdd in ipAdds)
                if (ipAdd.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    hostAddress = ipAdd.ToString();
                    break;
                }
            // Having no IPv4 address raises a plain Exception rather than a SocketException.
            if (hostAddress == string.Empty) throw new System.Exception("IP address not found: host=" + ip);
            TcpClient tcpclient = new TcpClient();
            tcpclient.BeginConnect(hostAddress, port, new AsyncCallback(s.CallBackMethod), tcpclient);
            // A true result means the callback ran and set its result fields before signalling.
            if (s.TimeoutObject.WaitOne(timeoutMSec, false))
            {
                if (s.IsConnectionSuccessful)
                {
                    return tcpclient;
                }
                else
                {
                    tcpclient.Close();
                    throw s.socketexception;
                }
            }
            else
            {
                // The pending connect is not awaited, so the callback may still run after this
                // close.
                tcpclient.Close();
                throw new TimeoutException("Connection timed out.");
            }
        }

		private void CallBackMethod(IAsyncResult asyncresult)
		{
			try
			{
				IsConnectionSuccessful = false;
				TcpClient tcpclient = asyncresult.AsyncState as TcpClient;

				// Without a socket EndConnect is skipped, and the attempt stays failed with no
				// exception recorded.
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
				// Signals in every path, including failure, so Connect wakes before its timeout
				// whenever the callback runs.
				TimeoutObject.Set();
			}
		}
	}
}
