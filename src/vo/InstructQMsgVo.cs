/*
 * Carries a queue instruction as a message type, sequence number and queue name. The class itself
 * puts no limit on which type value is used.
 */
using System;
using System.Collections.Generic;

namespace com.calvidor.safe.tcplink.vo
{
    // Used for COMMIT and ROLLBACK command for Queue 
    class InstructQMsgVo : MsgBaseVo
    {
        private System.String mQName = null;

        public InstructQMsgVo(System.Int32 type, System.Int64 seqno, System.String qname)
        {
            mMsgType = type;
            mSeqno = seqno;
            mQName = qname;
        }

        public System.String getQName()
        {
            return mQName;
        }

        public void setQName(System.String name)
        {
            mQName = name;
        }
    }

}
