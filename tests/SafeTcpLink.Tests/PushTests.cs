using System.Collections.Concurrent;
using com.calvidor.safe.tcplink.api;
using Xunit;

namespace com.calvidor.safe.tcplink.tests
{
    public class PushTests : StandInTestBase
    {
        private class Listener : PushMessageListener
        {
            internal BlockingCollection<string> mReceived = new BlockingCollection<string>();
            public void onPushMessage(long seqno, string topic, string rid, byte[] msg)
            {
                // ASCII decoding is enough because every body pushed in these tests is the single
                // letter "m".
                mReceived.Add(topic + "/" + rid + "/" + System.Text.Encoding.ASCII.GetString(msg));
            }
        }

        private readonly SafeTcpLinkApi mApi;
        private readonly Listener mListener = new Listener();

        public PushTests()
        {
            mApi = connect();
            // The listener is attached before any subscribe, because subscribing without one
            // raises SAFEAPI_NO_PUSH_LSR, as the rules test checks.
            mApi.setPushMessageListener(mListener);
        }

        /// <summary>
        /// The body is always "m", so a delivery of topic t1 to rid r1 is recorded as "t1/r1/m".
        /// </summary>
        private void push(string topic, string rid)
        {
            mServer.push(topic, rid, System.Text.Encoding.ASCII.GetBytes("m"));
        }

        [Fact]
        public void SubscribedPushArrivesWithTopicAndRidUntilUnsubscribed()
        {
            mApi.subscribe("r1", "t1");
            push("t1", "r1");
            Assert.Equal("t1/r1/m", next(mListener.mReceived));
            mApi.unsubscribe("r1", "t1");
            push("t1", "r1");
            // The same push that arrived before unsubscribing must now stay undelivered for the
            // full 500 ms.
            assertNothing(mListener.mReceived);
        }

        [Fact]
        public void BulkSubscriptionsGetEveryPairUntilTheirUnsubscribeTwins()
        {
            // The three overloads pair rids and topics differently: many rids to one topic, one
            // rid to many topics, and two arrays matched by position (r4 with t4, r5 with t5), as
            // the expected pairs below show.
            mApi.subscribe(new[] { "r1", "r2" }, "t1");
            mApi.subscribe("r3", new[] { "a", "b" });
            mApi.subscribe(new[] { "r4", "r5" }, new[] { "t4", "t5" });
            foreach (string pair in new[] { "t1/r1", "t1/r2", "a/r3", "b/r3", "t4/r4", "t5/r5" })
            {
                push(pair.Split('/')[0], pair.Split('/')[1]);
                Assert.Equal(pair + "/m", next(mListener.mReceived));
            }
            // A pushed topic of "a;b" reaches r3 once for each topic, in the order a then b.
            push("a;b", "r3");
            Assert.Equal("a/r3/m", next(mListener.mReceived));
            Assert.Equal("b/r3/m", next(mListener.mReceived));

            mApi.unsubscribe(new[] { "r1", "r2" }, "t1");
            mApi.unsubscribe("r3", new[] { "a", "b" });
            mApi.unsubscribe(new[] { "r4", "r5" }, new[] { "t4", "t5" });
            // All six pairs are pushed first, and then one 500 ms check covers them together.
            foreach (string pair in new[] { "t1/r1", "t1/r2", "a/r3", "b/r3", "t4/r4", "t5/r5" })
            {
                push(pair.Split('/')[0], pair.Split('/')[1]);
            }
            assertNothing(mListener.mReceived);
        }

        [Fact]
        public void SubscriptionRulesRaise()
        {
            SafeTcpLinkApi noListener = connect();
            Assert.Equal(SafeTcpLinkApiException.SAFEAPI_NO_PUSH_LSR, codeOf(() => noListener.subscribe("r1", "t1")));
            noListener.disconnect();

            mApi.subscribe("r1", "t1");
            Assert.Throws<DuplicateSubscriptionException>(() => mApi.subscribe("r1", "t1"));
            // The array form of subscribe also rejects a pair that is already subscribed.
            Assert.Throws<DuplicateSubscriptionException>(() => mApi.subscribe(new[] { "r1" }, "t1"));
            Assert.Throws<TopicNotSubscribedException>(() => mApi.unsubscribe("r2", "t1"));
            // The call raises although r1/t1 is subscribed, because t2 in the same list never was.
            Assert.Throws<TopicNotSubscribedException>(() => mApi.unsubscribe("r1", new[] { "t1", "t2" }));
            // A connection holds one push listener, so setting a second raises
            // SAFEAPI_PUSH_LSR_EXIST.
            Assert.Equal(SafeTcpLinkApiException.SAFEAPI_PUSH_LSR_EXIST, codeOf(() => mApi.setPushMessageListener(new Listener())));
            // Two rids with one topic in array form is rejected, and so is an empty topic list on
            // the next line.
            Assert.Throws<SafeTcpLinkApiException>(() => mApi.subscribe(new[] { "r1", "r2" }, new[] { "t1" }));
            Assert.Throws<SafeTcpLinkApiException>(() => mApi.unsubscribe(new[] { "r1" }, new string[0]));
        }
    }
}
