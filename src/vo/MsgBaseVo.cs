using System;

namespace com.calvidor.safe.tcplink.vo
{
    /// <summary>
    /// Message base class provide basic message information for processing
    /// </summary>
    public class MsgBaseVo
    {
        /// <summary>
        /// A type of -1 marks a message whose type was never set, as with the parameterless
        /// constructor.
        /// </summary>
        protected Int32 mMsgType = -1;
        /// <summary>
        /// Sequence number used to pair a reply with its request.
        /// </summary>
        protected Int64 mSeqno = 0;

        /// <summary>
        /// Subclasses assign mMsgType and mSeqno directly instead of chaining to the two-argument
        /// constructor.
        /// </summary>
        public MsgBaseVo()
        {
        }

        public MsgBaseVo(Int32 type, Int64 seqno)
        {
            mMsgType = type;
            mSeqno = seqno;
        }

        /// <summary>
        /// Method to return Message type
        /// </summary>
        /// <returns>Message type</returns>
        public System.Int32 getMsgType()
        {
            return mMsgType;
        }

        /// <summary>
        /// Method to set the message type
        /// </summary>
        /// <param name="msgType">message type</param>
        public void setMsgType(int msgType)
        {
            this.mMsgType = msgType;
        }

        /// <summary>
        /// Method to return Message sequence
        /// </summary>
        /// <returns>message sequence</returns>
        public Int64 getSeqno()
        {
            return mSeqno;
        }

        /// <summary>
        /// Method to set the message sequence
        /// </summary>
        /// <param name="seqno">sequence number</param>
        public void setSeqno(long seqno)
        {
            mSeqno = seqno;
        }
    }
}
