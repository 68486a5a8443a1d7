using System;

namespace com.calvidor.safe.tcplink.vo
{
    ///<summary>
    ///This is a container that hold the message for queue operation(put, get, peek).
    ///</summary>
    ///<seealso cref="com.calvidor.safe.tcplink.api.QueueConnection"/>
    ///<seealso cref="com.calvidor.safe.tcplink.api.QueueSession"/>
    ///<seealso cref="com.calvidor.safe.tcplink.api.QueueSender"/>
    ///<seealso cref="com.calvidor.safe.tcplink.api.QueueReceiver"/>
    public class QMsg
    {
        /// <summary>
        /// A null queue name is left as is and is not checked here.
        /// </summary>
        private string mQName = null;
        private byte[] mMsg = null;
        /// <summary>
        /// A TTL of 0 is the default when no TTL is given.
        /// </summary>
        private Int32 mTtl = 0;
        /// <summary>
        /// Default priority 4 applies whenever a constructor does not take a priority.
        /// </summary>
        private Int32 mPriority = 4;
        private Boolean mCompressionFlag = false;
        private Boolean mEncryptionFlag = false;
        /// <summary>
        /// -1 means no id has been assigned yet; the id is set only via setQMsgId.
        /// </summary>
        private Int64 mQMsgId = -1;
        /// <summary>
        /// Acknowledge mode defaults to 1 for constructors that do not take a mode.
        /// </summary>
        private Int32 mAckMode = 1;
        /// <summary>
        /// Only the internal constructor or setRedeliveryFlag sets this; the public constructors
        /// leave it false.
        /// </summary>
        private Boolean mRedeliveryFlag = false;
        /// <summary>
        /// Optional property string, null unless set through setMsgProperty.
        /// </summary>
        private String mMsgProperty = null;

        /// <summary>
        /// All fields keep their defaults: no queue, no body, TTL 0, priority 4, ack mode 1.
        /// </summary>
        public QMsg()
        {
        }

        ///<summary>
        ///Constructor that specific ttl value.
        ///</summary>
        ///<param name="qname">queue name</param>
        ///<param name="priority">message priority</param>
        ///<param name="ttl">message TTL</param>
        ///<param name="mode">acknowledge mode</param>
        ///<param name="compress">compression flag</param>
        ///<param name="encrypt">encryption flag</param>
        ///<param name="msg">message body</param>
        public QMsg(String qname, int priority, int ttl, int mode, Boolean compress, Boolean encrypt, byte[] msg)
        {
            mPriority = priority;
            mMsg = msg;
            mTtl = ttl;
            mCompressionFlag = compress;
            mEncryptionFlag = encrypt;
            mQName = qname;
            mAckMode = mode;
        }

        ///<summary>
        ///Constructor for internal use.
        ///</summary>
        ///<param name="qname">queue name</param>
        ///<param name="priority">message priority</param>
        ///<param name="ttl">message TTL</param>
        ///<param name="mode">acknowledge mode</param>
        ///<param name="redelivered">redelivery flag</param>
        ///<param name="compress">compression flag</param>
        ///<param name="encrypt">encryption flag</param>
        ///<param name="msg">message body</param>
        public QMsg(String qname, int priority, int ttl, int mode, Boolean redelivered, Boolean compress, Boolean encrypt, byte[] msg)
        {
            mPriority = priority;
            mMsg = msg;
            mTtl = ttl;
            mCompressionFlag = compress;
            mEncryptionFlag = encrypt;
            mQName = qname;
            mAckMode = mode;
            mRedeliveryFlag = redelivered;
        }

        ///<summary>
        ///Constructor that specific ttl value and drop off priority.
        ///</summary>
        ///<param name="qname">queue name</param>
        ///<param name="ttl">message TTL</param>
        ///<param name="msg">message body</param>
        public QMsg(String qname, int ttl, byte[] msg)
        {
            // Priority stays at the default 4 and ack mode at 1.
            mMsg = msg;
            mTtl = ttl;
            mQName = qname;
        }

        ///<summary>
        ///Constructor that drop off both ttl value and priority.
        ///</summary>
        ///<param name="qname">queue name</param>
        ///<param name="msg">message body</param>
        public QMsg(String qname, byte[] msg)
        {
            // Both TTL and priority keep their defaults, 0 and 4.
            mMsg = msg;
            mQName = qname;
        }

        public void setMsgProperty(String prop)
        {
            mMsgProperty = prop;
        }

        public String getMsgProperty()
        {
            return mMsgProperty;
        }

        public void setQName(String qname)
        {
            mQName = qname;
        }

        public String getQName()
        {
            return mQName;
        }

        ///<summary>
        ///Method to return message entity
        ///</summary>
        ///<returns>message body</returns>
        public byte[] getMsg()
        {
            return mMsg;
        }

        ///<summary>
        ///Method to set message entity
        ///</summary>
        ///<param name="mMsg">message body</param>
        public void setMsg(byte[] mMsg)
        {
            // The array is stored by reference, so later changes by the caller show up in this
            // message.
            this.mMsg = mMsg;
        }

        ///<summary>
        ///Method to return message TTL
        ///</summary>
        ///<returns>message TTL</returns>
        public int getTtl()
        {
            return mTtl;
        }

        ///<summary>
        ///Method to set message TTL
        ///</summary>
        ///<param name="ttl">message TTL</param>
        public void setTtl(int ttl)
        {
            mTtl = ttl;
        }

        ///<summary>
        ///Method to return message priority 
        ///</summary>
        ///<returns>message priority</returns>
        public int getPriority()
        {
            return mPriority;
        }

        ///<summary>
        ///Method to set message priority
        ///</summary>
        ///<param name="mPriority">message priority</param>
        public void setPriority(int mPriority)
        {
            this.mPriority = mPriority;
        }

        ///<summary>
        ///set the compression flag in the message 
        ///</summary>
        ///<param name="flag">message compression flag</param>
        public void setCompressionFlag(Boolean flag)
        {
            mCompressionFlag = flag;
        }

        ///<summary>
        ///get the compression flag in the message 
        ///</summary>
        ///<returns>message compression flag</returns>
        public Boolean getCompressionFlag()
        {
            return mCompressionFlag;
        }

        ///<summary>
        ///set the encryption flag in the message 
        ///</summary>
        ///<param name="flag">message encryption flag</param>
        public void setEncryptionFlag(Boolean flag)
        {
            mEncryptionFlag = flag;
        }

        ///<summary>
        ///get the encryption flag in the message 
        ///</summary>
        ///<returns>message encryption flag</returns>
        public Boolean getEncryptionFlag()
        {
            return mEncryptionFlag;
        }

        public Int64 getQMsgId()
        {
            return mQMsgId;
        }

        public void setQMsgId(Int64 id)
        {
            mQMsgId = id;
        }

        public void setAcknowledgeMode(Int32 mode)
        {
            mAckMode = mode;
        }

        public Int32 getAcknowledgeMode()
        {
            return mAckMode;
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
