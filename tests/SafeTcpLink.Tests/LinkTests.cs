/*
 * Runs SafeTcpLinkApi against the test server from the base class: connecting and refusal, sync
 * requests to the Echo saclet, alive checks, link loss and async messages. Errors are compared as
 * SafeTcpLinkApiException codes through codeOf. The Listener collects callbacks on the api's
 * threads into a blocking collection, which the test thread then takes from or checks is empty.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using com.calvidor.safe.tcplink.api;
using com.calvidor.safe.tcplink.vo;
using Xunit;

namespace com.calvidor.safe.tcplink.tests
{
    public class LinkTests : StandInTestBase
    {
        /// <summary>
        /// Both callbacks feed one collection, so a test takes the next event whichever kind it is:
        /// an Exception or the byte array of an async message.
        /// </summary>
        private class Listener : ExceptionListener, AsyncMessageListener
        {
            internal BlockingCollection<object> mReceived = new BlockingCollection<object>();
            public void onException(Exception e) { mReceived.Add(e); }
            public void onAsyncMessage(Message msg) { mReceived.Add(msg.getMessage()); }
        }

        [Fact]
        public void ConnectsAndDisconnects()
        {
            SafeTcpLinkApi api = connect();
            Assert.True(api.isConnected());
            Assert.Contains("127.0.0.1:", api.getLocalAddress());
            api.disconnect();
            Assert.False(api.isConnected());
        }

        [Fact]
        public void ConnectRaisesForWrongPasswordAndWhenConnected()
        {
            SafeTcpLinkApi api = new SafeTcpLinkApi("localhost", mPort);
            // A wrong password gives ERR_CONNECT_FAILED and leaves the api disconnected, so the
            // same object can still connect with the right password.
            Assert.Equal(SafeTcpLinkApiException.ERR_CONNECT_FAILED, codeOf(() => api.connect(ID, "wrong", 5)));
            Assert.False(api.isConnected());
            api.connect(ID, PASSWORD, 5);
            Assert.Equal(SafeTcpLinkApiException.SAFEAPI_ALREADY_CONNECTED, codeOf(() => api.connect(ID, PASSWORD, 5)));
            api.disconnect();

            // This listener accepts the TCP connection at the socket level but never answers, so a
            // connect with a 1-second timeout must end in SAFEAPI_TIMEOUT.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            SafeTcpLinkApi unanswered = new SafeTcpLinkApi("localhost", ((IPEndPoint)silent.LocalEndpoint).Port);
            Assert.Equal(SafeTcpLinkApiException.SAFEAPI_TIMEOUT, codeOf(() => unanswered.connect(ID, PASSWORD, 1)));
            Assert.False(unanswered.isConnected());
            silent.Stop();
        }

        [Fact]
        public void EchoReturnsTheRequestPlainCompressedEncryptedAndSegmented()
        {
            SafeTcpLinkApi api = connect();
            byte[] text = Encoding.UTF8.GetBytes("hello, saclet");
            // 70000 bytes is more than twice the test server's 32511-byte segment size before any
            // compression.
            byte[] large = Enumerable.Range(0, 70000).Select(i => (byte)(i * 7)).ToArray();
            Assert.Equal(text, api.sendSyncRequest("Echo", false, false, text, 5));
            Assert.Equal(text, api.sendSyncRequest("Echo", true, true, text, 5));
            Assert.Equal(large, api.sendSyncRequest("Echo", false, true, large, 5));
            api.disconnect();
        }

        [Fact]
        public void UnknownSacletRaisesTheServersReason()
        {
            SafeTcpLinkApi api = connect();
            Assert.Equal(SafeTcpLinkApiException.ERR_DESTINATION_NODE_NOT_EXISTED,
                codeOf(() => api.sendSyncRequest("NoSuchSaclet", false, false, new byte[] { 1 }, 5)));
        }

        [Fact]
        public void AliveChecksKeepAnIdleLinkAndLinkLossIsReported()
        {
            SafeTcpLinkApi api = new SafeTcpLinkApi("localhost", mPort);
            // Alive checks every second with a count of 1. After 3.5 idle seconds the link must
            // still be up and nothing reported, since the server acks each alive check.
            api.setAliveCheckInterval(1);
            api.setAliveCheckCount(1);
            Listener listener = new Listener();
            api.setExceptionListener(listener);
            api.connect(ID, PASSWORD, 5);
            Thread.Sleep(3500);
            Assert.True(api.isConnected());
            assertNothing(listener.mReceived);

            // The receive would wait up to 30 seconds. Stopping the server must end it early with
            // SAFEAPI_CONN_RESET, and must also report an exception to the listener and mark the
            // api disconnected.
            Task<int> waiting = Task.Factory.StartNew(() => codeOf(() => api.receiveQMsg("orders", 30)), TaskCreationOptions.LongRunning);
            Thread.Sleep(500);
            mServer.stop();
            Assert.IsAssignableFrom<Exception>(next(listener.mReceived));
            Assert.False(api.isConnected());
            Assert.True(waiting.Wait(5000), "the waiting receive did not end");
            Assert.Equal(SafeTcpLinkApiException.SAFEAPI_CONN_RESET, waiting.Result);
        }

        [Fact]
        public void AsyncMessagesReachTheListenerUntilItIsRemoved()
        {
            SafeTcpLinkApi api = connect();
            Listener listener = new Listener();
            api.setAsyncMessageListener(listener);
            // Only one async listener is allowed at a time; a second one is refused with
            // SAFEAPI_ASYNC_LSR_EXIST.
            Assert.Equal(SafeTcpLinkApiException.SAFEAPI_ASYNC_LSR_EXIST, codeOf(() => api.setAsyncMessageListener(new Listener())));
            Thread.Sleep(200);
            mServer.sendAsyncMessage(ID, new byte[] { 4, 5, 6 });
            Assert.Equal(new byte[] { 4, 5, 6 }, next(listener.mReceived));

            // Setting null removes the listener, so the next async message must not reach it.
            api.setAsyncMessageListener(null);
            mServer.sendAsyncMessage(ID, new byte[] { 7 });
            assertNothing(listener.mReceived);
            api.disconnect();
        }
    }
}
