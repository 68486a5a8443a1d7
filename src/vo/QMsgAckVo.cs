/*
 * Carries the id of a queue message to acknowledge, with a message type and sequence number. The
 * id defaults to -1, but the constructor always sets it.
 */
using System;
using System.Linq;

namespace com.calvidor.safe.tcplink.vo
{
    // Message for Acknowledge message fetch from queue
    class QMsgAckVo : MsgBaseVo
    {
        private Int64 mQMsgId = -1;

        public QMsgAckVo(Int32 type, Int64 seqno, Int64 id)
        {
            mQMsgId = id;
            mSeqno = seqno;
            mMsgType = type;
        }

        public Int64 getQMsgId()
        {
            return mQMsgId;
        }

        public void setQMsgId(Int64 mQMsgId)
        {
            this.mQMsgId = mQMsgId;
        }
    }
}
