/*
 * Describes a request to receive from a queue: queue name, optional message selector, acknowledge
 * mode, timeout and a piggyback message id, with the message type and sequence number. The
 * five-argument constructor leaves the selector null. Neither constructor sets the piggyback id,
 * so it stays 0 until setPiggybackMsgId is called.
 */
using System;
using System.Linq;

namespace com.calvidor.safe.tcplink.vo
{
    // Message for receiving messages from queue
    class QRcvMsgVo : MsgBaseVo
    {
        private String mQName = null;
        /// <summary>
        /// Stored and returned as given; this class gives the number no unit or limit.
        /// </summary>
        private Int32 mTimeout = 0;
        private Int32 mAckMode = 1;
        /// <summary>
        /// Piggyback id, 0 when unset.
        /// </summary>
        private Int64 mPbMsgId = 0;
        private String mMsgSelector = null;

        public QRcvMsgVo(Int32 type, Int64 seqno, System.String qname, System.String selector, 
            Int32 mode, Int32 Timeout)
        {
            mMsgType = type;
            mSeqno = seqno;
            mQName = qname;
            mTimeout = Timeout;
            mAckMode = mode;
            mMsgSelector = selector;
        }

        public QRcvMsgVo(Int32 type, Int64 seqno, System.String qname, Int32 mode, Int32 Timeout)
        {
            mMsgType = type;
            mSeqno = seqno;
            mQName = qname;
            mTimeout = Timeout;
            mAckMode = mode;
        }

        public void setAcknowledgeMode(Int32 mode)
        {
            mAckMode = mode;
        }

        public Int32 getAcknowledgeMode()
        {
            return mAckMode;
        }

        public System.String getQName()
        {
            return mQName;
        }

        public void setQName(System.String qname)
        {
            mQName = qname;
        }

        public void setTimeout(Int32 Timeout)
        {
            mTimeout = Timeout;
        }

        public Int32 getTimeout()
        {
            return mTimeout;
        }

        public Int64 getPiggybackMsgId()
        {
            return mPbMsgId;
        }

        public void setPiggybackMsgId(Int64 id)
        {
            mPbMsgId = id;
        }

        public String getMsgSelector()
        {
            return mMsgSelector;
        }

        /// <summary>
        /// Named setSelector while the getter is getMsgSelector; both use the same field.
        /// </summary>
        public void setSelector(String selector)
        {
            mMsgSelector = selector;
        }
    }
}
