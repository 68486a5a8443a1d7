using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using com.calvidor.safe.tcplink.api;
using com.calvidor.safe.tcplink.vo;
using Xunit;

namespace com.calvidor.safe.tcplink.tests
{
    public class QueueTests : StandInTestBase
    {
        private class Listener : QMsgListener
        {
            internal BlockingCollection<string> mReceived = new BlockingCollection<string>();
            /// <summary>
            /// Only the body is recorded, decoded as ASCII, so the assertions compare plain text.
            /// </summary>
            public void onQMsg(QMsg msg) { mReceived.Add(Encoding.ASCII.GetString(msg.getMsg())); }
        }

        private readonly SafeTcpLinkApi mApi;

        public QueueTests()
        {
            mApi = connect();
        }

        private static QMsg message(string text, int priority = 4, string property = null)
        {
            // The third argument is the TTL, as the round trip of 60 in the first test shows.
            QMsg m = new QMsg("orders", priority, 0, SafeTcpLinkApi.AUTO_ACKNOWLEDGE, false, false, Encoding.ASCII.GetBytes(text));
            m.setMsgProperty(property);
            return m;
        }

        private static string text(QMsg m)
        {
            return m == null ? null : Encoding.ASCII.GetString(m.getMsg());
        }

        [Fact]
        public void SentMessagesComeBackWithBytesPriorityTtlAndId()
        {
            QMsg sent = new QMsg("orders", 7, 60, SafeTcpLinkApi.AUTO_ACKNOWLEDGE, false, false, new byte[] { 1, 2, 3 });
            // The id returned here is also written into the sent object, which is why both
            // comparisons below hold.
            long id = mApi.sendQMsg(sent);
            QMsg got = mApi.receiveQMsg("orders", 5);
            Assert.Equal(new byte[] { 1, 2, 3 }, got.getMsg());
            Assert.Equal(7, got.getPriority());
            Assert.Equal(60, got.getTtl());
            Assert.Equal(sent.getQMsgId(), got.getQMsgId());
            Assert.Equal(id, got.getQMsgId());

            // Builds a 40000-byte body whose values cycle from 0 to 250, so any truncation or
            // shift fails the comparison. It is sent once with both flags true and once with both
            // false, and each copy must come back unchanged.
            byte[] large = Enumerable.Range(0, 40000).Select(i => (byte)(i % 251)).ToArray();
            mApi.sendQMsg(new QMsg("orders", 4, 0, SafeTcpLinkApi.AUTO_ACKNOWLEDGE, true, true, large));
            mApi.sendQMsg(new QMsg("orders", 4, 0, SafeTcpLinkApi.AUTO_ACKNOWLEDGE, false, false, large));
            Assert.Equal(large, mApi.receiveQMsg("orders", 5).getMsg());
            Assert.Equal(large, mApi.receiveQMsg("orders", 5).getMsg());
        }

        [Fact]
        public void ReceiveRules()
        {
            // An empty queue gives null, after a 1 s wait for the blocking receive and at once for
            // the NoWait form. An unknown queue name raises ERR_INVALID_QNAME for both receive and
            // acknowledge.
            Assert.Null(mApi.receiveQMsg("orders", 1));
            Assert.Null(mApi.receiveQMsgNoWait("orders"));
            Assert.Equal(SafeTcpLinkApiException.ERR_INVALID_QNAME, codeOf(() => mApi.receiveQMsg("nowhere", 1)));
            Assert.Equal(SafeTcpLinkApiException.ERR_INVALID_QNAME, codeOf(() => mApi.acknowledge("nowhere")));

            mApi.sendQMsg(message("low", 1));
            mApi.sendQMsg(message("high", 8));
            // Priority 8 is received first even though priority 1 was sent before it.
            Assert.Equal("high", text(mApi.receiveQMsg("orders", 1)));
            Assert.Equal("low", text(mApi.receiveQMsgNoWait("orders")));

            mApi.sendQMsg(message("red one", 4, "red"));
            mApi.sendQMsg(message("blue one", 4, "blue"));
            // The "blue" selector skips the red message. Once blue is taken, a second blue receive
            // returns null while red is still waiting.
            Assert.Equal("blue one", text(mApi.receiveQMsg("orders", "blue", 1)));
            Assert.Null(mApi.receiveQMsgNoWait("orders", "blue"));
            QMsg red = mApi.receiveQMsgNoWait("orders", "red");
            Assert.Equal("red one", text(red));
            Assert.Equal("red", red.getMsgProperty());

            // Priority 10 is refused with SAFEAPI_INVALID_PRIORITY, while 8 above was accepted.
            Assert.Equal(SafeTcpLinkApiException.SAFEAPI_INVALID_PRIORITY, codeOf(() => mApi.sendQMsg(message("x", 10))));
            // Here the third argument is an acknowledge mode, and 3 is rejected.
            Assert.Throws<SafeTcpLinkApiException>(() => mApi.receiveQMsg("orders", 1, 3));
        }

        [Fact]
        public void UnacknowledgedMessageIsRedeliveredAfterReconnectAndAcknowledgedIsGone()
        {
            mApi.sendQMsg(message("keep"));
            // The message is taken under client acknowledge and never acknowledged, so
            // disconnecting leaves it to be redelivered.
            QMsg first = mApi.receiveQMsg("orders", 1, SafeTcpLinkApi.CLIENT_ACKNOWLEDGE);
            Assert.False(first.getRedeliveryFlag());
            mApi.disconnect();

            mApi.connect(ID, PASSWORD, 5);
            QMsg again = mApi.receiveQMsg("orders", 5, SafeTcpLinkApi.CLIENT_ACKNOWLEDGE);
            Assert.Equal("keep", text(again));
            Assert.True(again.getRedeliveryFlag());
            // The acknowledge runs on a task, so a missing reply fails the test after 5 s instead
            // of hanging it.
            Assert.True(Task.Run(() => mApi.acknowledge("orders")).Wait(5000), "acknowledge got no answer");
            mApi.disconnect();

            mApi.connect(ID, PASSWORD, 5);
            // After the acknowledge, a fresh connection finds the queue empty.
            Assert.Null(mApi.receiveQMsg("orders", 1));
        }

        [Fact]
        public void ListenerGetsWaitingAndLaterMessagesUntilRemoved()
        {
            Listener listener = new Listener();
            mApi.sendQMsg(message("waiting"));
            // Setting the listener delivers the message that was already waiting, and later sends
            // arrive too.
            mApi.setQMsgListener("orders", listener);
            Assert.Equal("waiting", next(listener.mReceived));
            mApi.sendQMsg(message("later"));
            Assert.Equal("later", next(listener.mReceived));

            Thread.Sleep(300);
            mApi.setQMsgListener("orders", null);
            mApi.sendQMsg(message("after"));
            assertNothing(listener.mReceived);
            // The message sent after removal stays in the queue for an ordinary receive.
            Assert.Equal("after", text(mApi.receiveQMsgNoWait("orders")));
        }

        [Fact]
        public void ClientAcknowledgeListenerWithSelectorLeavesNothingHeldOnceReset()
        {
            Listener listener = new Listener();
            mApi.sendQMsg(message("red 1", 4, "red"));
            // The listener takes only messages whose property is "red". Per the test name, the
            // true flag selects client acknowledgement.
            mApi.setQMsgListener("orders", "red", listener, true);
            Assert.Equal("red 1", next(listener.mReceived));
            mApi.sendQMsg(message("blue", 4, "blue"));
            mApi.sendQMsg(message("red 2", 4, "red"));
            // The blue message is skipped by the selector, so the next delivery is "red 2".
            Assert.Equal("red 2", next(listener.mReceived));

            Thread.Sleep(300);
            mApi.setQMsgListener("orders", null);
            Thread.Sleep(1000);
            mApi.disconnect();
            mApi.connect(ID, PASSWORD, 5);
            // After resetting the listener and reconnecting, no red message comes back, so neither
            // red delivery was left pending. The blue message is still waiting.
            Assert.Null(mApi.receiveQMsg("orders", "red", 1));
            Assert.Equal("blue", text(mApi.receiveQMsgNoWait("orders")));
        }
    }
}
