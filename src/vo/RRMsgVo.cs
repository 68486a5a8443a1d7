/*
 * Wraps a request or response message: message type, sequence number, an id string, the body,
 * compression and encryption flags, an end-of-message flag, a total length and an acknowledge
 * flag. AsyncMsgHandler casts each item it takes from its queue to this type. Bodies that arrive
 * in parts are joined with appendMessage. The encrypt, compress, decompress and decrypt methods
 * replace the body and set the total length to the new body's length.
 */
using System;
using com.calvidor.safe.tcplink.api;

namespace com.calvidor.safe.tcplink.vo
{
    /// <summary>
    /// Request or Response Message Wrapper
    /// </summary>
    class RRMsgVo : MsgBaseVo, Message
    {
        private Boolean mCompressionFlag = false;
        private Boolean mEncryptionFlag = false;
        private Boolean mEOM = false;
        private Int64 mMsgTotalLen = 0;
        private byte[] mMsg = null;
        private String mSacletId = null;
        /// <summary>
        /// Defaults to true. Neither constructor changes it; only setAckFlag does.
        /// </summary>
        private Boolean mAckFlag = true;

        /// <summary>
        /// Short form: flags and EOM stay false, and the total length stays 0 instead of the body's
        /// length.
        /// </summary>
        public RRMsgVo(Int32 type, Int64 seqno, String id, byte[] msg)
        {
            mMsgType = type;
            mSeqno = seqno;
            mSacletId = id;
            mMsg = msg;
        }

        public RRMsgVo(Int32 type, Int64 seqno, String id, Boolean compression, Boolean encryption, Boolean eom,
            Int64 total_len, byte[] msg)
        {
            mMsgType = type;
            mSeqno = seqno;
            mSacletId = id;
            mMsg = msg;
            mCompressionFlag = compression;
            mEncryptionFlag = encryption;
            mEOM = eom;
            mMsgTotalLen = total_len;
        }

        public String getSacletId()
        {
            return mSacletId;
        }

        public Boolean getCompressionFlag()
        {
            return mCompressionFlag;
        }

        public void setCompressionFlag(Boolean CompressionFlag)
        {
            mCompressionFlag = CompressionFlag;
        }

        public Boolean getEncryptionFlag()
        {
            return mEncryptionFlag;
        }

        public void setEncryptionFlag(Boolean EncryptionFlag)
        {
            mEncryptionFlag = EncryptionFlag;
        }

        public Boolean getEOM()
        {
            return mEOM;
        }

        public void setEOM(Boolean meom)
        {
            mEOM = meom;
        }

        public Int64 getMsgTotalLen()
        {
            return mMsgTotalLen;
        }

        public void setMsgTotalLen(int msgLen)
        {
            mMsgTotalLen = msgLen;
        }

        public byte[] getMessage()
        {
            return mMsg;
        }

        public void setMessage(byte[] msg)
        {
            mMsg = msg;
            // Handles null, unlike appendMessage: a null body gives a total length of 0, otherwise
            // the length is the body's.
            if (msg == null)
            {
                mMsgTotalLen = 0;
            }
            else
            {
                mMsgTotalLen = msg.Length;
            }
        }

        public void setSacletId(System.String id)
        {
            mSacletId = id;
        }

        public void appendMessage(byte[] msg)
        {
            // New array holding the current body and then msg (3 + 2 bytes gives 5). The total
            // length is unchanged, and both arrays must be non-null.
            int tmpLen = mMsg.Length + msg.Length;
            byte[] tmpMsg = new byte[tmpLen];
            Array.Copy(mMsg, 0, tmpMsg, 0, mMsg.Length);
            Array.Copy(msg, 0, tmpMsg, mMsg.Length, msg.Length);

            mMsg = tmpMsg;
        }

        public void setAckFlag(Boolean flag)
        {
            mAckFlag = flag;
        }


        public Boolean getAckFlag()
        {
            return mAckFlag;
        }

        /// <summary>
        /// Callers must call encrypt before compress when sending, so the length kept is the one on
        /// the wire.
        /// </summary>
        public void encryptMessage(byte[] key)
        {
            mMsg = EncryptionUtils.encrypt(key, mMsg);
            mMsgTotalLen = mMsg.Length;
        }

        public void compressMessage()
        {
            mMsg = CompressionUtils.compress(mMsg);
            mMsgTotalLen = mMsg.Length;
        }

        public void decompressMessage()
        {
            mMsg = CompressionUtils.decompress(mMsg);
            mMsgTotalLen = mMsg.Length;
        }

        public void decryptMessage(byte[] key)
        {
            mMsg = EncryptionUtils.decrypt(key, mMsg);
            mMsgTotalLen = mMsg.Length;
        }
    }
}
