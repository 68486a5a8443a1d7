/*
 * Holds a connect-request payload together with its message type, sequence number and byte length.
 */
using System.Linq;

namespace com.calvidor.safe.tcplink.vo
{
    // Message from local program to the server (connect request)
    class ConnReqMsgVo : MsgBaseVo
    {
        private byte[] mConnMsg = null;
        private int mMsgLen = 0;

        public ConnReqMsgVo(int type, long seqno, byte[] msg)
        {
            mMsgType = type;
            mSeqno = seqno;
            mConnMsg = msg;
            // The length is read from the array once, here, so a null msg throws
            // NullReferenceException. setConnMsg later leaves the length unchanged; setMsgLen sets
            // it separately.
            mMsgLen = msg.Length;
        }

        public byte[] getConnMsg()
        {
            return mConnMsg;
        }

        public void setConnMsg(byte[] connMsg)
        {
            mConnMsg = connMsg;
        }

        public int getMsgLen()
        {
            return mMsgLen;
        }

        public void setMsgLen(int msgLen)
        {
            mMsgLen = msgLen;
        }
    }

}
