/*
 * Holds one queue message from the server, with its queue name, property string, message id,
 * priority, TTL, acknowledge mode, redelivery flag, compression and encryption flags,
 * end-of-message flag and total length. Each constructor fixes the message type itself: the first
 * uses MSG_QUEUE_PEEK_OK and the other three MSG_QUEUE_GETOK. They differ otherwise only in
 * whether a property string and a redelivery flag are taken. A body that arrives in parts is
 * joined with appendMessage. The compress, decompress, encrypt and decrypt methods replace the
 * body and reset the total length to the new body's length.
 */
using System;
using com.calvidor.safe.tcplink.api;

namespace com.calvidor.safe.tcplink.vo
{
    class QMsgVo : MsgBaseVo
    {
        private System.Boolean mCompressionFlag = false;
        private System.Boolean mEncryptionFlag = false;
        private System.Boolean mEOM = false;
        /// <summary>
        /// Total length as given by the constructor. appendMessage leaves it alone, while the
        /// compress, decompress, encrypt and decrypt methods set it to the new body's length.
        /// </summary>
        private Int64 mMsgTotalLen = 0;
        private byte[] mMsg = null;
        private Int32 mTtl = 0;
        /// <summary>
        /// -1 until an id is set; every constructor here takes one.
        /// </summary>
        private Int64 mQMsgId = -1;
        /// <summary>
        /// Priority 4 and acknowledge mode 1 are the field defaults, but all four constructors
        /// overwrite both.
        /// </summary>
        private Int32 mPriority = 4;
        private System.String mQName = null;
        private Int32 mAckMode = 1;
        private Boolean mRedeliveryFlag = false;
        private String mMsgProperty = null;


        // used for PEEK response
        public QMsgVo(Int64 seqno, System.String qname, System.String prop, Int64 msgid, Int32 priority, Int32 ttl,
            Int32 mode, Boolean redelivered, Boolean compression, Boolean encryption, Boolean eom, Int64 total_len,
            byte[] msg)
        {
            // The peek constructor is the only one here that sets a type other than
            // MSG_QUEUE_GETOK.
            mMsgType = (int)TcpLinkConstants.MessageType.MSG_QUEUE_PEEK_OK;
            mSeqno = seqno;
            mQMsgId = msgid;
            mMsg = msg;
            mCompressionFlag = compression;
            mEncryptionFlag = encryption;
            mEOM = eom;
            mMsgTotalLen = total_len;
            mQName = qname;
            mTtl = ttl;
            mPriority = priority;
            mAckMode = mode;
            mRedeliveryFlag = redelivered;
            mMsgProperty = prop;
        }

        // used for GETOK response
        public QMsgVo(Int64 seqno, System.String qname, System.String prop, Int64 msgid, Int32 priority, Int32 ttl,
            Int32 mode, Boolean compression, Boolean encryption, Boolean eom, Int64 total_len,
            byte[] msg)
        {
            // This form takes the property string but no redelivery flag, which stays false.
            mMsgType = (int)TcpLinkConstants.MessageType.MSG_QUEUE_GETOK;
            mSeqno = seqno;
            mQMsgId = msgid;
            mMsg = msg;
            mCompressionFlag = compression;
            mEncryptionFlag = encryption;
            mEOM = eom;
            mMsgTotalLen = total_len;
            mQName = qname;
            mTtl = ttl;
            mPriority = priority;
            mAckMode = mode;
            mMsgProperty = prop;
        }

        // used for 5.3.0 compatibility
        public QMsgVo(Int64 seqno, System.String qname, System.Int64 msgid, Int32 priority, Int32 ttl, Int32 mode,
            Boolean redelivered, Boolean compression, Boolean encryption, Boolean eom, Int64 total_len,
            byte[] msg)
        {
            // Takes a redelivery flag but no property string, which stays null.
            mMsgType = (int)TcpLinkConstants.MessageType.MSG_QUEUE_GETOK;
            mSeqno = seqno;
            mQMsgId = msgid;
            mMsg = msg;
            mCompressionFlag = compression;
            mEncryptionFlag = encryption;
            mEOM = eom;
            mMsgTotalLen = total_len;
            mQName = qname;
            mTtl = ttl;
            mPriority = priority;
            mAckMode = mode;
            mRedeliveryFlag = redelivered;
        }

        // used for 5.2.4 compatibility
        public QMsgVo(Int64 seqno, System.String qname, System.Int64 msgid, Int32 priority, Int32 ttl, Int32 mode,
            Boolean compression, Boolean encryption, Boolean eom, Int64 total_len,
            byte[] msg)
        {
            // Takes neither a redelivery flag nor a property string, so they stay false and null.
            mMsgType = (int)TcpLinkConstants.MessageType.MSG_QUEUE_GETOK;
            mSeqno = seqno;
            mQMsgId = msgid;
            mMsg = msg;
            mCompressionFlag = compression;
            mEncryptionFlag = encryption;
            mEOM = eom;
            mMsgTotalLen = total_len;
            mQName = qname;
            mTtl = ttl;
            mPriority = priority;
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

        public Boolean getCompressionFlag()
        {
            return mCompressionFlag;
        }

        public void setCompressionFlag(Boolean flag)
        {
            mCompressionFlag = flag;
        }

        public Boolean getEncryptionFlag()
        {
            return mEncryptionFlag;
        }

        public void setEncryptionFlag(Boolean flag)
        {
            mEncryptionFlag = flag;
        }

        public Boolean getEOM()
        {
            return mEOM;
        }

        public void setEOM(Boolean eom)
        {
            mEOM = eom;
        }

        public Int64 getMsgTotalLen()
        {
            return mMsgTotalLen;
        }

        public void setMsgTotalLen(Int64 len)
        {
            mMsgTotalLen = len;
        }

        public byte[] getMsg()
        {
            return mMsg;
        }

        public void setMsg(byte[] msg)
        {
            mMsg = msg;
        }

        public Int32 getTtl()
        {
            return mTtl;
        }

        public void setTtl(Int32 ttl)
        {
            mTtl = ttl;
        }

        public Int64 getQMsgId()
        {
            return mQMsgId;
        }

        public void setQMsgId(Int64 id)
        {
            mQMsgId = id;
        }

        public Int32 getPriority()
        {
            return mPriority;
        }

        public void setPriority(Int32 priority)
        {
            mPriority = priority;
        }

        public System.String getQName()
        {
            return mQName;
        }

        public void setQName(System.String qname)
        {
            mQName = qname;
        }

        public void appendMessage(byte[] msg)
        {
            // Builds a new array holding the current body followed by msg: a 3-byte body plus a
            // 2-byte part gives 5 bytes. Both arrays must be non-null, and the total length is not
            // updated here.
            int tmpLen = mMsg.Length + msg.Length;
            byte[] tmpMsg = new byte[tmpLen];
            Array.Copy(mMsg, 0, tmpMsg, 0, mMsg.Length);
            Array.Copy(msg, 0, tmpMsg, mMsg.Length, msg.Length);
            mMsg = tmpMsg;
        }

        public void decompressMessage()
        {
            // The decompressed bytes replace the body, and the total length becomes their count,
            // not the compressed size.
            mMsg = CompressionUtils.decompress(mMsg);
            mMsgTotalLen = mMsg.Length;
        }

        public void compressMessage()
        {
            mMsg = CompressionUtils.compress(mMsg);
            mMsgTotalLen = mMsg.Length;
        }

        public void encryptMessage(byte[] key)
        {
            // The caller passes the key. The encrypted bytes replace the body, and their length
            // becomes the total length.
            mMsg = EncryptionUtils.encrypt(key, mMsg);
            mMsgTotalLen = mMsg.Length;
        }
    
        /// <summary>
        /// Decrypt after decompressing when both flags are set, reversing the order used when
        /// sending.
        /// </summary>
        public void decryptMessage(byte[] key)
        {
            // Takes its key from the caller, as encryptMessage does. The total length becomes the
            // length of the decrypted bytes.
            mMsg = EncryptionUtils.decrypt(key, mMsg);
            mMsgTotalLen = mMsg.Length;
        }

        public void setRedeliveryFlag(Boolean flag)
        {
            mRedeliveryFlag = flag;
        }

        public Boolean getRedeliveryFlag()
        {
            return mRedeliveryFlag;
        }

        public String getMsgProperty()
        {
            return mMsgProperty;
        }

        public void setMsgProperty(String prop)
        {
            mMsgProperty = prop;
        }
    }
}
