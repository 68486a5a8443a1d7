using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using com.calvidor.safe.tcplink.api;
using com.calvidor.safe.tcplink.stubs;
using Xunit;

// One test at a time: several wait fixed times for what the stand-in sends.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace com.calvidor.safe.tcplink.tests
{
    /// <summary>
    /// Starts the stand-in server on a free port for each test, with user demo/secret and the
    /// queues "orders" and "jobs"; stops it afterwards, which also ends every connection.
    /// </summary>
    public abstract class StandInTestBase : IDisposable
    {
        protected const string ID = "demo";
        protected const string PASSWORD = "secret";
        protected readonly SafeTcpLinkServer mServer = new SafeTcpLinkServer(
            new Dictionary<string, string> { { ID, PASSWORD } }, new[] { "orders", "jobs" }, TextWriter.Null);
        protected readonly int mPort;

        protected StandInTestBase()
        {
            mPort = mServer.start(0);
        }

        protected SafeTcpLinkApi connect()
        {
            SafeTcpLinkApi api = new SafeTcpLinkApi("localhost", mPort);
            api.connect(ID, PASSWORD, 5);
            return api;
        }

        protected static T next<T>(BlockingCollection<T> received)
        {
            Assert.True(received.TryTake(out T item, 5000), "nothing arrived within 5 s");
            return item;
        }

        protected static void assertNothing<T>(BlockingCollection<T> received)
        {
            Assert.False(received.TryTake(out T _, 500), "something arrived that should not have");
        }

        protected static int codeOf(Action call)
        {
            return Assert.Throws<SafeTcpLinkApiException>(call).getExceptionCode();
        }

        public void Dispose()
        {
            mServer.stop();
        }
    }
}
