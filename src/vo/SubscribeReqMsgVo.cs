/*
 * Carries a subscribe request as a message type, sequence number, destination string and rid
 * string. All are stored as given at construction and can be changed through the setters.
 */
using System;
using com.calvidor.safe.tcplink.api;

namespace com.calvidor.safe.tcplink.vo
{
    // Message for NOF subscribe
    class SubscribeReqMsgVo : MsgBaseVo
    {
        private String mDest = null;
        private String mRid = null;

        public SubscribeReqMsgVo(Int32 type, Int64 seqno, String dest, String rid)
        {
            mMsgType = type;
            mSeqno = seqno;
            mDest = dest;
            mRid = rid;
        }

        public String getDest()
        {
            return mDest;
        }

        public void setDest(String dest)
        {
            mDest = dest;
        }

        public String getRid()
        {
            return mRid;
        }

        public void setRid(String rid)
        {
            mRid = rid;
        }
    }
}
