/*
 * Carries a queue listener request with a queue name, an acknowledge mode, its own sequence number
 * and a second one, oseqno, kept as the original sequence number. The constructor sets the type to
 * MSG_QUEUE_LISTENER. Because the two sequence numbers are stored separately, getSeqno and
 * getOrgSeqno can return different values.
 */
using System;
using com.calvidor.safe.tcplink.api;

namespace com.calvidor.safe.tcplink.vo
{
    class ResetQListenerMsgVo : MsgBaseVo
    {
        private Int64 mOrgSeqno = 0;
        private Int32 mAckMode = 0;
        private System.String mQName = null;

        public ResetQListenerMsgVo(Int64 seqno, System.String qname, Int32 mode, Int64 oseqno)
        {
            mMsgType = (int)TcpLinkConstants.MessageType.MSG_QUEUE_LISTENER;
            mQName = qname;
            mAckMode = mode;
            mSeqno = seqno;
            mOrgSeqno = oseqno;
        }

        public long getOrgSeqno()
        {
            return mOrgSeqno;
        }

        public void setOrgSeqno(long mOrgSeqno)
        {
            this.mOrgSeqno = mOrgSeqno;
        }

        public int getAckMode()
        {
            return mAckMode;
        }

        public void setAckMode(int mAckMode)
        {
            this.mAckMode = mAckMode;
        }

        public string getQName()
        {
            return mQName;
        }

        public void setQName(string mQName)
        {
            this.mQName = mQName;
        }
    }
}
