/*
 * Holds one message to send to a queue: queue name, optional property string, priority, TTL,
 * redelivery, compression and encryption flags, an end-of-message flag, a total length, the body
 * and an optional key. All six constructors set the type to MSG_QUEUE_SEND and differ in which
 * values they take; fields not taken keep their defaults of false, null or 0. compressMessage,
 * decompressMessage and encryptMessage each replace the body and set the total length to its new
 * length.
 */
using System;
using com.calvidor.safe.tcplink.api;

namespace com.calvidor.safe.tcplink.vo
{
    class QSndMsgVo : MsgBaseVo, Message
    {
        private Boolean mCompressionFlag = false;
        private Boolean mEncryptionFlag = false;
        private Boolean mEOM = false;
        private Int64 mMsgTotalLen = 0;
        private byte[] mMsg = null;
        private String mQName = null;
        private Int32 mTtl = 0;
        /// <summary>
        /// Default 0, though all six constructors set a priority.
        /// </summary>
        private Int32 mPriority = 0;
        /// <summary>
        /// Key read by encryptMessage. Only the four constructors with a key parameter set it; it
        /// is null otherwise.
        /// </summary>
        private byte[] mQMsgKey = null;
        private Boolean mRedeliveryFlag = false;
        /// <summary>
        /// Set only by the two constructors with a prop parameter, or later by setMsgProperty.
        /// </summary>
        private String mMsgProperty = null;

        /// <summary>
        /// Widest form: key, property string and redelivery flag, plus all flags and the total
        /// length.
        /// </summary>
        public QSndMsgVo(byte[] key, Int64 seqno, String qname, String prop, int priority, int ttl, 
                Boolean redelivered, Boolean compression, 
                Boolean encryption, Boolean eom, long total_len, byte[] msg)
        {
            mMsgType = (int)TcpLinkConstants.MessageType.MSG_QUEUE_SEND;
            mSeqno = seqno;
            mQName = qname;
            mMsgProperty = prop;
            mPriority = priority;
            mTtl = ttl;
            mMsg = msg;
            mCompressionFlag = compression;
            mEncryptionFlag = encryption;
            mEOM = eom;
            mMsgTotalLen = total_len;
            mQMsgKey = key;
            mRedeliveryFlag = redelivered;
        }

        public QSndMsgVo(Int64 seqno, String qname, String prop, int priority, int ttl, 
            Boolean compression, Boolean encryption, 
                Boolean eom, long total_len, byte[] msg)
        {
            mMsgType = (int)TcpLinkConstants.MessageType.MSG_QUEUE_SEND;
            mSeqno = seqno;
            mQName = qname;
            mMsgProperty = prop;
            mPriority = priority;
            mTtl = ttl;
            mMsg = msg;
            mCompressionFlag = compression;
            mEncryptionFlag = encryption;
            mEOM = eom;
            mMsgTotalLen = total_len;
        }

        public String getMsgProperty()
        {
            return mMsgProperty;
        }

        public void setMsgProperty(String prop)
        {
            mMsgProperty = prop;
        }

        public QSndMsgVo(byte[] key, Int64 seqno, String qname, int priority, int ttl, 
            Boolean redelivered, Boolean compression, 
                Boolean encryption, Boolean eom, long total_len, byte[] msg)
        {
            mMsgType = (int)TcpLinkConstants.MessageType.MSG_QUEUE_SEND;
            mSeqno = seqno;
            mQName = qname;
            mPriority = priority;
            mTtl = ttl;
            mMsg = msg;
            mCompressionFlag = compression;
            mEncryptionFlag = encryption;
            mEOM = eom;
            mMsgTotalLen = total_len;
            mQMsgKey = key;
            mRedeliveryFlag = redelivered;
        }
        
        public QSndMsgVo(byte[] key, Int64 seqno, String qname, int priority, int ttl, 
                byte[] msg)
        {
            // Shortest form: both flags and EOM stay false, and the total length stays 0 whatever
            // the body's size.
            mMsgType = (int)TcpLinkConstants.MessageType.MSG_QUEUE_SEND;
            mSeqno = seqno;
            mQName = qname;
            mMsg = msg;
            mPriority = priority;
            mTtl = ttl;
            mQMsgKey = key;
        }

        public QSndMsgVo(byte[] key, Int64 seqno, String qname, int priority, int ttl, Boolean compression, Boolean encryption, 
                Boolean eom, long total_len, byte[] msg)
        {
            mMsgType = (int)TcpLinkConstants.MessageType.MSG_QUEUE_SEND;
            mSeqno = seqno;
            mQName = qname;
            mPriority = priority;
            mTtl = ttl;
            mMsg = msg;
            mCompressionFlag = compression;
            mEncryptionFlag = encryption;
            mEOM = eom;
            mMsgTotalLen = total_len;
            mQMsgKey = key;
        }

        public QSndMsgVo(Int64 seqno, String qname, int priority, int ttl, Boolean compression, Boolean encryption, 
                Boolean eom, long total_len, byte[] msg)
        {
            mMsgType = (int)TcpLinkConstants.MessageType.MSG_QUEUE_SEND;
            mSeqno = seqno;
            mQName = qname;
            mPriority = priority;
            mTtl = ttl;
            mMsg = msg;
            mCompressionFlag = compression;
            mEncryptionFlag = encryption;
            mEOM = eom;
            mMsgTotalLen = total_len;
        }

        public int getPriority()
        {
            return mPriority;
        }
    
        public void setPriority(int priority)
        {
            mPriority = priority;
        }

        public string getQName()
        {
            return mQName;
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

        /// <summary>
        /// Takes an int, while the field and its getter are Int64.
        /// </summary>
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
            // Unlike the constructors, this keeps the total length matched to the body. A null msg
            // throws NullReferenceException, after the body has already been set to null.
            mMsg = msg;
            mMsgTotalLen = msg.Length;
        }

        public void setQName(string qname)
        {
            mQName = qname;
        }

        public void appendMessage(byte[] msg)
        {
            // Joins msg after the current body in a new array (3 + 2 bytes gives 5). The total
            // length is left as it was, and both arrays must be non-null.
            int tmpLen = mMsg.Length + msg.Length;
            byte[] tmpMsg = new byte[tmpLen];
            Array.Copy(mMsg, 0, tmpMsg, 0, mMsg.Length);
            Array.Copy(msg, 0, tmpMsg, mMsg.Length, msg.Length);
            mMsg = tmpMsg;
        }

        public void decompressMessage()
        {
            mMsg = CompressionUtils.decompress(mMsg);
            mMsgTotalLen = mMsg.Length;
        }

        public void compressMessage()
        {
            mMsg = CompressionUtils.compress(mMsg);
            mMsgTotalLen = mMsg.Length;
        }

        public void encryptMessage()
        {
            // Uses the key stored at construction, not a parameter; with the two key-less
            // constructors that key is null.
            mMsg = EncryptionUtils.encrypt(mQMsgKey, mMsg);
            mMsgTotalLen = mMsg.Length;
        }
    
        public void setTtl(int ttl)
        {
            mTtl = ttl;
        }

        public int getTtl()
        {
            return mTtl;
        }

        public void setRedeliveryFlag(Boolean flag)
        {
            mRedeliveryFlag = flag;
        }

        public Boolean getRedeliveryFlag()
        {
            return mRedeliveryFlag;
        }
    }
}
