/*
 * Holds a publish or notification message: rid and topic strings, the body bytes, compression and
 * encryption flags, an end-of-message flag, a uid and a total length. Nothing here reads or
 * changes the body. Values are stored as given and returned by the getters.
 */
using System;

namespace com.calvidor.safe.tcplink.vo
{
    class NofMsgVo : MsgBaseVo
    {
        private System.String mRid = null;
        private System.String mTopic = null;
        private byte[] mNofMsg = null;
        private System.Int32 mCompression = 0;
        private System.Int32 mEncryption = 0;
        private Int32 mEOM = 1;
        private Int64 mUid = 0L;
        /// <summary>
        /// Total length as passed to the full constructor, kept apart from the body array.
        /// setMessage does not touch it, so it can differ from getMessage().Length.
        /// </summary>
        private Int64 mNofMsgLen = 0;

        // for publish message
        public NofMsgVo(String rid, String topic, byte[] msg)
        {
            // Only rid, topic and body are set here. The type stays at the base default -1, the
            // sequence number and uid at 0, both flags at 0, EOM at 1 and the total length at 0.
            mRid = rid;
            mTopic = topic;
            mNofMsg = msg;
        }

        // for both publish and notification message
        public NofMsgVo(int type, long uid, String rid, String topic,
                int compression, int encryption, int eom, long total_len,
                byte[] msg)
        {
            // Sets every field except the sequence number, which stays 0 from the base class.
            mMsgType = type;
            mUid = uid;
            mRid = rid;
            mTopic = topic;
            mNofMsg = msg;
            mCompression = compression;
            mEncryption = encryption;
            mEOM = eom;
            mNofMsgLen = total_len;
        }

        public Int64 getNofMsgLen()
        {
            return mNofMsgLen;
        }

        public Int32 getCompressionFlag()
        {
            return mCompression;
        }

        public Int32 getEncryptionFlag()
        {
            return mEncryption;
        }

        public Int32 getEOM()
        {
            return mEOM;
        }

        public System.String getRid()
        {
            return mRid;
        }

        public void setRid(System.String rid)
        {
            mRid = rid;
        }

        public System.String getTopic()
        {
            return mTopic;
        }

        public void setTopic(System.String topic)
        {
            mTopic = topic;
        }

        public System.Int64 getUid()
        {
            return mUid;
        }

        public byte[] getMessage()
        {
            return mNofMsg;
        }

        public void setMessage(byte[] msg)
        {
            mNofMsg = msg;
        }

    }
}
