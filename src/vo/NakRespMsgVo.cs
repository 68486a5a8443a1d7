using System;

namespace com.calvidor.safe.tcplink.vo
{
    /// <summary>
    /// Negative acknowledgement reply carrying the server's reason code.
    /// </summary>
    class NakRespMsgVo : MsgBaseVo
    {
        /// <summary>
        /// Zero until set by the constructor or setReasonCode.
        /// </summary>
        private Int32 mReasonCode = 0;
        
        public NakRespMsgVo(Int32 type, Int64 seqno, Int32 code)
        {
            mReasonCode = code;
            mSeqno = seqno;
            mMsgType = type;
        }

        /// <summary>
        /// Method to return NAK reason code
        /// </summary>
        /// <returns>NAK reason code</returns>
        public Int32 getReasonCode()
        {
            return mReasonCode;
        }

        /// <summary>
        /// Method to set NAK reason code
        /// </summary>
        /// <param name="reasonCode">NAK reason code</param>
        public void setReasonCode(Int32 reasonCode)
        {
            mReasonCode = reasonCode;
        }
    }
}
