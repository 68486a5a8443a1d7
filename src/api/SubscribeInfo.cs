/*
 * Holds one rid and topic pair and tells whether another pair matches it.
 */
namespace com.calvidor.safe.tcplink.api
{
    class SubscribeInfo
    {
        private string mTopic;
        private string mRid;

        internal SubscribeInfo(string rid, string topic)
        {
            mRid = rid;
            mTopic = topic;
        }

        internal string getTopic()
        {
            return mTopic;
        }

        internal string getRid()
        {
            return mRid;
        }

        /// <summary>
        /// Uses value equality on both strings, so two null values match each other.
        /// </summary>
        internal bool compare(string rid, string topic)
        {
            if (mRid == rid && mTopic == topic) return true;
            return false;
        }
    }
}
