/*
 * Reads framed SafeTcpLink messages from a network stream and routes each one by its type. exec
 * loops while the API reports a connection. Through recvMsgFromSock, which blocks until a buffer
 * is full, it reads the header marker, frame length, type and sequence number, then the type's
 * body and the trailer. Acknowledgements, refusals, sync responses and queue messages go to the
 * request/response queue by sequence number; notifications go to the push queue and async requests
 * to the async queue. Payloads split over several frames are joined in two maps keyed by sequence
 * number, then decompressed and decrypted. Any exception that escapes ends the loop and, unless
 * terminated was called, reaches the exception listener.
 */
namespace com.calvidor.safe.tcplink.api {
    using System;
    using System.Collections;
    using System.Text;
    using System.Net.Sockets;

    using com.calvidor.safe.tcplink.vo;

    /// <summary>
    /// Thread to receive incoming messages from SafeTcpLink server from raw socket.
    /// </summary>
    internal class SockReceiver {

        /// <summary>
        /// Queue containing receive request messages.
        /// </summary>
        private RRMsgQ mRRMsgRecvQ = null;

        /// <summary>
        /// TCP stream to read message from.
        /// </summary>
        private NetworkStream mInStream = null;

        /// <summary>
        /// SafeTcpLink API.
        /// </summary>
        private SafeTcpLinkApi mApi = null;

        /// <summary>
        /// This flag indicated whether it should shutdown.
        /// </summary>
        private bool mIsTerminated = false;

        /// <summary>
        /// Exception listener.
        /// </summary>
        private ExceptionListener mExceptionListener = null;

        /// <summary>
        /// Map containing incomplete message information.
        /// (Seqno, IncompleteMsgInfo)
        /// </summary>
        private Hashtable mIncompleteMsgMap = new Hashtable();

        /// <summary>
        /// API logger.
        /// </summary>
        private ApiLogger mApiLogger = null;

        /// <summary>
        /// Queue containing incoming notification of message feature messages.
        /// </summary>
        private InnerMsgQ<NofMsgVo> mPushMsgQ = null;

        /// <summary>
        /// Map containing incomplete NOF message information.
        /// (Seqno, IncompleteMsgInfo)
        /// </summary>
        private Hashtable mIncompletePushMsgMap = new Hashtable();

        /// <summary>
        /// Queue containing async incoming request messages
        /// </summary>
        private InnerMsgQ<MsgBaseVo> mAsyncMsgQ = null;

        /// <summary>
        /// Constructor.
        /// </summary>
        internal SockReceiver (SafeTcpLinkApi api, RRMsgQ qr, InnerMsgQ<NofMsgVo> pq, InnerMsgQ<MsgBaseVo> aq, NetworkStream stream) {
            // The API reference is used for the whole loop: exec polls its connection state, reads
            // symmetric keys from it, and calls its cleanup and time-stamp methods.
            mApi = api;
            mRRMsgRecvQ = qr;
            mAsyncMsgQ = aq;
            mInStream = stream;
            // The listener is taken from the API only once, here. exec reads the field only when
            // the loop fails, so a later setExceptionListener call still takes effect.
            mExceptionListener = api.getExceptionListener();
            // The logger comes from a static accessor and may be null, which is why every logging
            // call in this class is guarded by a null check.
            mApiLogger = SafeTcpLinkApi.getApiLogger();
            mPushMsgQ = pq;
        } // SockReceiver()

        /// <summary>
        /// Called to notify that the thread should be terminated.
        /// </summary>
        internal void terminated () {
            // The flag is not part of the loop condition and is read only in exec's catch block.
            // There it makes the exception that ends the loop count as an expected shutdown: the
            // listener is not called and API cleanup is skipped.
            mIsTerminated = true;
        } // terminated()

        /// <summary>
        /// Read message from the TCP stream.
        /// </summary>
        internal void exec () {
            if (mApiLogger != null) mApiLogger.logMsg(ApiLogger.LOG_LEVEL_INFO, "SockReceiver thread started.");
            try {            
                // Each pass reads exactly one frame. Because recvMsgFromSock blocks until its
                // buffer is full, the loop ends only when isConnected is false between frames or
                // when an exception escapes, including the read failure raised once the stream
                // closes.
                while (mApi.isConnected()) {
                    // Get one message (block till message is received)
                    byte[] header = new byte[SafeTcpLinkApi.MSG_HEADER_LEN];
                    recvMsgFromSock(header);
                    // Check the first 2 bytes of the response message.
                    // NOTE: Always check this because API server may append some heart beat
                    //       messages at the beginning of the byte stream
                    if (header[0] != SafeTcpLinkApi.MSG_HEADER_BYTE || header[1] != SafeTcpLinkApi.MSG_HEADER_BYTE) {
                        if (mApiLogger != null) {
                            mApiLogger.logMsg(ApiLogger.LOG_LEVEL_ERROR, "Invalid header read: header[0]=" + header[0] + "  header[1]=" + header[1]);
                        }
                        // A bad marker means the reader has lost its place in the byte stream and
                        // no later frame can be parsed, so the API is cleaned up before the throw,
                        // which the outer catch then handles.
                        mApi.cleanup();
                        throw new SocketException(SafeTcpLinkApiException.ERR_SOCK_READ_FAILED);
                    }

                    byte[] bMsgLen = new byte[SafeTcpLinkApi.MSG_LEN_LEN];
                    recvMsgFromSock(bMsgLen);
                    // nFrameLen is the frame length from the header. The body cases subtract their
                    // fixed part from it to size the payload buffers, and the default case uses it
                    // to skip unknown bodies.
                    int nFrameLen = SafeTcpLinkUtils.convert2ByteToInt(bMsgLen);

                    byte[] bMsgType = new byte[SafeTcpLinkApi.MSG_TYPE_LEN];
                    recvMsgFromSock(bMsgType);
                    // The type byte is widened to int, and since byte is unsigned in C# the value
                    // falls in 0 to 255.
                    int nMsgType = bMsgType[0];

                    byte[] bSeqno = new byte[SafeTcpLinkApi.MSG_SEQNO_LEN];
                    recvMsgFromSock(bSeqno);
                    // The sequence number pairs a response with its request in the
                    // request/response queue, and it keys partly received payloads in the two
                    // incomplete-message maps.
                    long nSeqno = SafeTcpLinkUtils.convert4ByteToLong(bSeqno);

                    // Vars
                    bool bEncrypted = false, bCompressed = false;
                    // A message counts as complete unless a flag read from the frame clears this;
                    // types that carry no completion flag leave it true.
                    bool bCompleteMessage = true;
                    byte[] bTopic = null, bRid = null;
                    int nTopicLen = 0, nRidLen = 0;
                    byte[] bTopicLen = new byte[SafeTcpLinkApi.MSG_TOPIC_LEN_LEN], bRidLen = new byte[SafeTcpLinkApi.MSG_RID_LEN_LEN];
                    byte[] bMsgTotalLen = new byte[SafeTcpLinkApi.MSG_NOF_MSG_LEN_LEN];
                    byte[] bMsg = null;
                    long nMsgTotalLen = 0;
                    int nMaxMsgLen = 0;
                    IncompleteMsgInfo incompleteMsgInfo = null;
                    byte[] bFlags = new byte[1];

                    // Every case must consume exactly its frame's body bytes, even when it drops
                    // the message, so that the trailer read after the switch lands on the trailer.
                    // A break inside a case leaves only the switch, never the loop, so the trailer
                    // is still read and checked.
                    switch (nMsgType) {
                        // Non NAK response
                        case SafeTcpLinkApi.MSG_TYPE_ACK:
                            // An ACK frame carries no body beyond the common header, so only its
                            // type and sequence number are queued for the requester.
                            MsgBaseVo oNonNakResp = new MsgBaseVo(nMsgType, nSeqno);
                            mRRMsgRecvQ.putRRMsg(nSeqno, oNonNakResp);
                            break;
                        // Refuse response message
                        case SafeTcpLinkApi.MSG_TYPE_NACK:
                            byte[] bErrCode = new byte[SafeTcpLinkApi.MSG_REASON_CODE_LEN];
                            recvMsgFromSock(bErrCode);
                            int nErrCode = SafeTcpLinkUtils.convert2ByteToInt(bErrCode);
                            // The refusal reason is converted through convert2ByteToInt and queued
                            // under the sequence number of the refused request.
                            NakRespMsgVo oRefuseResp = new NakRespMsgVo(SafeTcpLinkApi.MSG_TYPE_NACK, nSeqno, nErrCode);
                            mRRMsgRecvQ.putRRMsg(nSeqno, oRefuseResp);
                            break;

                        case SafeTcpLinkApi.MSG_TYPE_NACK_EXT:
                            byte[] bExtErrCode = new byte[SafeTcpLinkApi.MSG_REASON_CODE_EXT_LEN];
                            recvMsgFromSock(bExtErrCode);
                            // The extended reason is converted through convert4ByteToLong and cast
                            // to int, then queued with type MSG_TYPE_NACK, so the receiver sees
                            // the same type for both refusal forms.
                            int nExtErrCode = (int) SafeTcpLinkUtils.convert4ByteToLong(bExtErrCode);
                            NakRespMsgVo oExtNakResp = new NakRespMsgVo(SafeTcpLinkApi.MSG_TYPE_NACK, nSeqno, nExtErrCode);
                            mRRMsgRecvQ.putRRMsg(nSeqno, oExtNakResp);
                            break;
                        
                        // RR response
                        case SafeTcpLinkApi.MSG_TYPE_SYNC_RESPONSE:
                            // Three single-byte flags follow in fixed order: encrypted,
                            // compressed, complete. Only the value 1 means true; any other byte
                            // reads as false.
                            recvMsgFromSock(bFlags);
                            bEncrypted = (bFlags[0] == 1);
                            recvMsgFromSock(bFlags);
                            bCompressed = (bFlags[0] == 1);
                            recvMsgFromSock(bFlags);
                            bCompleteMessage = (bFlags[0] == 1);

                            byte[] bRRMsgLen = new byte[SafeTcpLinkApi.MSG_RR_MSG_LEN_LEN];
                            recvMsgFromSock(bRRMsgLen);
                            // nMsgLen is the total payload length declared by the sender; for a
                            // segmented response it covers all segments, not just this frame.
                            long nMsgLen = SafeTcpLinkUtils.convert4ByteToLong(bRRMsgLen);
                    
                            // This frame's payload size comes from the frame length, not from
                            // nMsgLen. For example, a frame length of 1000 leaves 1000 -
                            // MSG_SYNC_RESP_BASE_LEN bytes for this segment. A frame length below
                            // the base length gives a negative size, the array allocation throws,
                            // and the loop ends.
                            nMaxMsgLen = nFrameLen - SafeTcpLinkApi.MSG_SYNC_RESP_BASE_LEN;
                            bMsg = new byte[nMaxMsgLen];
                            recvMsgFromSock(bMsg);
            
                            // check whether the response is segmented into several packets
                            incompleteMsgInfo = (IncompleteMsgInfo)mIncompleteMsgMap[nSeqno];
                            // No map entry with the complete flag set is a single-frame response
                            // and falls through to delivery. No entry with the flag clear starts a
                            // new entry. An existing entry gets this segment appended and is
                            // delivered only when the complete flag is set.
                            if (incompleteMsgInfo == null) {
                                if (!bCompleteMessage) {
                                    if (mApiLogger != null) {
                                        StringBuilder msg1 = new StringBuilder("The first packet of a long sync response message: seqno=").Append(nSeqno);
                                        msg1.Append("  len=").Append(nMsgLen);
                                        msg1.Append("  segmented-len=").Append(bMsg.Length);
                                        mApiLogger.logMsg(ApiLogger.LOG_LEVEL_DEBUG, msg1.ToString());
                                    }
                                    // First packet
                                    mIncompleteMsgMap.Add(nSeqno, new IncompleteMsgInfo(nMsgLen, bMsg));
                                    // Leaving the switch keeps the first segment in the map and
                                    // goes on to the trailer; nothing is delivered until the last
                                    // segment arrives.
                                    break;
                                }
                            } else {
                                if (mApiLogger != null) {
                                    StringBuilder msg2 = new StringBuilder("Append packet to the long sync response message: seqno=").Append(nSeqno);
                                    msg2.Append("  segmented-len=").Append(bMsg.Length);
                                    mApiLogger.logMsg(ApiLogger.LOG_LEVEL_DEBUG, msg2.ToString());
                                }
                                // Segments are appended in arrival order. Sync responses and queue
                                // messages share this map, which holds one entry per sequence
                                // number, so their sequence numbers must not collide while a
                                // segmented payload is pending.
                                incompleteMsgInfo.appendMsg(bMsg);
                                if (bCompleteMessage) {
                                    // Last packet
                                    if (mApiLogger != null) {
                                        StringBuilder msg1 = new StringBuilder("Receive long sync response message done: seqno=").Append(nSeqno);
                                        msg1.Append("  msg-len=").Append(incompleteMsgInfo.getMsg().Length);
                                        mApiLogger.logMsg(ApiLogger.LOG_LEVEL_DEBUG, msg1.ToString());
                                    }
                                    // The joined payload replaces the last segment and the entry
                                    // is removed, so a later message with this sequence number
                                    // starts fresh.
                                    bMsg = incompleteMsgInfo.getMsg();
                                    mIncompleteMsgMap.Remove(nSeqno);
                                } else {
                                    // Still in the middle
                                    break;
                                }
                            }

                            // The declared total nMsgLen is passed here, not the joined buffer
                            // length; the steps below log getMsgTotalLen before and after each
                            // transformation.
                            RRMsgVo oSyncResp = new RRMsgVo(nMsgType, nSeqno, null, bCompressed, bEncrypted, bCompleteMessage, nMsgLen, bMsg);
                            // Decompression runs before decryption. A decompression failure is not
                            // caught here, so it ends the whole loop through the outer handler.
                            if (bCompressed) {
                                long nMsgLenOld = oSyncResp.getMsgTotalLen();
                                oSyncResp.decompressMessage();
                                if (mApiLogger != null) {
                                    StringBuilder msg1 = new StringBuilder("Decompress sync response message succeeded: seqno=").Append(oSyncResp.getSeqno());
                                    msg1.Append("  msg-len=").Append(nMsgLenOld);
                                    msg1.Append("  uncompress-len=").Append(oSyncResp.getMsgTotalLen());
                                    mApiLogger.logMsg(ApiLogger.LOG_LEVEL_DEBUG, msg1.ToString());
                                }
                            }
                            if (bEncrypted) {
                                long nMsgLenOld = oSyncResp.getMsgTotalLen();
                                try {
                                    // This path reads the key from the API's mSymKey field, while
                                    // the push and async paths call getTcpLinkSymKey.
                                    oSyncResp.decryptMessage(mApi.mSymKey);
                                } catch (Exception e) {
                                    StringBuilder msg1 = new StringBuilder("Decrypt sync response message failed: seqno=").Append(nSeqno);
                                    msg1.Append("  msg=").Append(e.Message);
                                    if (mApiLogger != null) mApiLogger.logMsg(ApiLogger.LOG_LEVEL_ERROR, msg1.ToString());
                                    // Rethrowing after the log means a sync response that cannot
                                    // be decrypted stops the receiver instead of being dropped.
                                    throw;
                                }
                                if (mApiLogger != null) {
                                    StringBuilder msg1 = new StringBuilder("Decrypt sync response message succeeded: seqno=").Append(nSeqno);
                                    msg1.Append("  msg-len=").Append(nMsgLenOld);
                                    msg1.Append("  decrypted-len=").Append(oSyncResp.getMsgTotalLen());
                                    mApiLogger.logMsg(ApiLogger.LOG_LEVEL_DEBUG, msg1.ToString());
                                }
                            } 
                            // The finished response is queued under its sequence number for the
                            // request that is waiting on it.
                            mRRMsgRecvQ.putRRMsg(nSeqno, oSyncResp);
                            break;

                        case SafeTcpLinkApi.MSG_TYPE_QMSG_ACK:
                            byte[] bMsgIdNumber = new byte[SafeTcpLinkApi.MSG_QMSG_ID_LEN];
                            recvMsgFromSock(bMsgIdNumber);
                            // The message id is converted through convert8ByteToLong and returned
                            // under the sending request's sequence number.
                            QMsgAckVo oQMsgAck = new QMsgAckVo(nMsgType, nSeqno, SafeTcpLinkUtils.convert8ByteToLong(bMsgIdNumber));
                            mRRMsgRecvQ.putRRMsg(nSeqno, oQMsgAck);
                            break;

                        // Received queue message
                        case SafeTcpLinkApi.MSG_TYPE_QMSG:
                        // Both queue message forms share this path; the property form adds a
                        // length-prefixed ASCII property string before the payload length field.
                        case SafeTcpLinkApi.MSG_TYPE_QMSG_PROPERTY:
                            recvMsgFromSock(bFlags);
                            bEncrypted = (bFlags[0] == 1);
                            recvMsgFromSock(bFlags);
                            bCompressed = (bFlags[0] == 1);
                            recvMsgFromSock(bFlags);
                            bCompleteMessage = (bFlags[0] == 1);

                            // read rest of message
                            bMsgIdNumber = new byte[SafeTcpLinkApi.MSG_QMSG_ID_LEN];
                            // After the flags come the message id, a priority byte, the TTL, an
                            // acknowledge-mode byte and a redelivery byte, in that order. Each
                            // must be read, even if unused, so that the payload starts at the
                            // right offset.
                            recvMsgFromSock(bMsgIdNumber);

                            recvMsgFromSock(bFlags);
                            // Priority and acknowledge mode are single bytes widened to int, so
                            // each ranges from 0 to 255.
                            int nPriority = bFlags[0];

                            byte[] bTtl = new byte[SafeTcpLinkApi.MSG_QMSG_TTL_LEN];
                            recvMsgFromSock(bTtl);

                            recvMsgFromSock(bFlags);
                            int nAckMode = bFlags[0];

                            recvMsgFromSock(bFlags);
                            // Only the value 1 marks the message as redelivered.
                            bool bRedeliveryFlag = (bFlags[0] == 1);

                            string sMsgProperty = null;
                            int nPropertyLen = 0;
                            if (nMsgType == SafeTcpLinkApi.MSG_TYPE_QMSG_PROPERTY) {
                                byte[] bPropertyLen = new byte[SafeTcpLinkApi.MSG_QMSG_PROPERTY_LEN_LEN];
                                recvMsgFromSock(bPropertyLen);
                                nPropertyLen = SafeTcpLinkUtils.convert2ByteToInt(bPropertyLen);
                                byte[] bProperty = new byte[nPropertyLen];
                                recvMsgFromSock(bProperty);
                                // ASCII decoding turns any byte above 127 into a question mark, so
                                // non-ASCII property text is not kept as sent.
                                sMsgProperty = Encoding.ASCII.GetString(bProperty);
                                // The property block lies outside MSG_QMSG_BASE_LEN, so its length
                                // field and its text are also subtracted. For a 10-byte property
                                // the payload is nFrameLen - MSG_QMSG_BASE_LEN -
                                // MSG_QMSG_PROPERTY_LEN_LEN - 10 bytes.
                                nMaxMsgLen = nFrameLen - SafeTcpLinkApi.MSG_QMSG_BASE_LEN - SafeTcpLinkApi.MSG_QMSG_PROPERTY_LEN_LEN - nPropertyLen;
                            } else {
                                nMaxMsgLen = nFrameLen - SafeTcpLinkApi.MSG_QMSG_BASE_LEN;
                            }

                            byte[] bQMsgLen = new byte[SafeTcpLinkApi.MSG_QMSG_LEN_LEN];
                            recvMsgFromSock(bQMsgLen);
                            // nqMsgLen is the declared total payload length and is stored in the
                            // message value, while the bytes read from this frame are sized by
                            // nMaxMsgLen.
                            long nqMsgLen = SafeTcpLinkUtils.convert4ByteToLong(bQMsgLen);

                            byte[] bqMsg = new byte[nMaxMsgLen];
                            recvMsgFromSock(bqMsg);

                            // check whether the response is segmented into several packets
                            incompleteMsgInfo = (IncompleteMsgInfo)mIncompleteMsgMap[nSeqno];
                            // Queue messages reuse mIncompleteMsgMap with the same first, middle
                            // and last segment rules as sync responses.
                            if (incompleteMsgInfo == null) {
                                if (!bCompleteMessage) {
                                    if (mApiLogger != null) {
                                        StringBuilder msg1 = new StringBuilder("Receive the first packet of a long queue message: seqno=").Append(nSeqno);
                                        msg1.Append("  len=").Append(nqMsgLen);
                                        msg1.Append("  segmented-len=").Append(bqMsg.Length);
                                        mApiLogger.logMsg(ApiLogger.LOG_LEVEL_DEBUG, msg1.ToString());
                                    }
                                    // First packet
                                    mIncompleteMsgMap.Add(nSeqno, new IncompleteMsgInfo(nqMsgLen, bqMsg));
                                    // The first segment is held until the last one arrives;
                                    // leaving the switch still reads this frame's trailer.
                                    break;
                                }
                            } else {
                                if (mApiLogger != null) {
                                    StringBuilder msg2 = new StringBuilder("Append packet to the long queue message: seqno=").Append(nSeqno);
                                    msg2.Append("  segmented-len=").Append(bqMsg.Length);
                                    mApiLogger.logMsg(ApiLogger.LOG_LEVEL_DEBUG, msg2.ToString());
                                }
                                incompleteMsgInfo.appendMsg(bqMsg);
                                if (bCompleteMessage) {
                                    // Last packet
                                    if (mApiLogger != null) {
                                        StringBuilder msg1 = new StringBuilder("Receive long queue message done: seqno=").Append(nSeqno);
                                        msg1.Append("  msg-len=").Append(incompleteMsgInfo.getMsg().Length);
                                        mApiLogger.logMsg(ApiLogger.LOG_LEVEL_DEBUG, msg1.ToString());
                                    }
                                    bqMsg = incompleteMsgInfo.getMsg();
                                    mIncompleteMsgMap.Remove(nSeqno);
                                } else {
                                    // Still in the middle
                                    break;
                                }
                            }

                            // Id, priority, TTL and acknowledge mode come from the frame that
                            // completed the payload, since each segment's frame re-reads them into
                            // the same locals.
                            QMsgVo qMsgVo = new QMsgVo(nSeqno, null, sMsgProperty,
                                SafeTcpLinkUtils.convert8ByteToLong(bMsgIdNumber),
                                nPriority,
                                SafeTcpLinkUtils.convert2ByteToInt(bTtl),
                                nAckMode, bCompressed, bEncrypted, bCompleteMessage,
                                nqMsgLen, 
                                bqMsg);
                            // The redelivery flag is applied through a setter after construction.
                            qMsgVo.setRedeliveryFlag(bRedeliveryFlag);
                            // As with sync responses, decompression comes before decryption, and a
                            // decompression failure ends the loop.
                            if (bCompressed) {
                                long nMsgLenOld = qMsgVo.getMsgTotalLen();
                                qMsgVo.decompressMessage();
                                if (mApiLogger != null) {
                                    StringBuilder msg1 = new StringBuilder("Decompress queue message succeeded: seqno=").Append(qMsgVo.getSeqno());
                                    msg1.Append("  msg-len=").Append(nMsgLenOld);
                                    msg1.Append("  uncompress-len=").Append(qMsgVo.getMsgTotalLen());
                                    mApiLogger.logMsg(ApiLogger.LOG_LEVEL_DEBUG, msg1.ToString());
                                }
                            }
                            if (bEncrypted) {
                                long nMsgLenOld = qMsgVo.getMsgTotalLen();
                                try {
                                    qMsgVo.decryptMessage(mApi.mSymKey);
                                } catch (Exception e) {
                                    StringBuilder msg1 = new StringBuilder("Decrypt queue message failed: seqno=").Append(nSeqno);
                                    msg1.Append("  msg=").Append(e.Message);
                                    if (mApiLogger != null) mApiLogger.logMsg(ApiLogger.LOG_LEVEL_ERROR, msg1.ToString());
                                    // Rethrowing stops the receiver, just as for an undecryptable
                                    // sync response.
                                    throw;
                                }
                                if (mApiLogger != null) {
                                    StringBuilder msg1 = new StringBuilder("Decrypt queue message succeeded: seqno=").Append(nSeqno);
                                    msg1.Append("  msg-len=").Append(nMsgLenOld);
                                    msg1.Append("  decrypted-len=").Append(qMsgVo.getMsgTotalLen());
                                    mApiLogger.logMsg(ApiLogger.LOG_LEVEL_DEBUG, msg1.ToString());
                                }
                            } 
                            // Queue messages go to the request/response queue under their sequence
                            // number, like responses, not to the push queue.
                            mRRMsgRecvQ.putRRMsg(nSeqno, qMsgVo);
                            break;
                        // A notification carries a length-prefixed ASCII topic and a
                        // length-prefixed ASCII rid before the declared total payload length.
                        case SafeTcpLinkApi.MSG_TYPE_NOTIFY:
                            recvMsgFromSock(bFlags);
                            bEncrypted = (bFlags[0] == 1);
                            recvMsgFromSock(bFlags);
                            bCompressed = (bFlags[0] == 1);
                            recvMsgFromSock(bFlags);
                            bCompleteMessage = (bFlags[0] == 1);

                            // Read topic
                            recvMsgFromSock(bTopicLen);
                            nTopicLen = SafeTcpLinkUtils.convert2ByteToInt(bTopicLen);
                            bTopic = new byte[nTopicLen];
                            recvMsgFromSock(bTopic);
                            string sTopic = Encoding.ASCII.GetString(bTopic);

                            // Read rid
                            recvMsgFromSock(bRidLen);
                            nRidLen = SafeTcpLinkUtils.convert2ByteToInt(bRidLen);
                            bRid = new byte[nRidLen];
                            recvMsgFromSock(bRid);
                            string sRid = Encoding.ASCII.GetString(bRid);

                            // Read msg
                            recvMsgFromSock(bMsgTotalLen);
                            nMsgTotalLen = SafeTcpLinkUtils.convert4ByteToLong(bMsgTotalLen);
                            // The fixed part here is 20 + 2 plus the topic and rid lengths. For a
                            // frame length of 500 with a 6-byte topic and a 4-byte rid, the
                            // payload read is 500 - (20 + 6 + 2 + 4) = 468 bytes.
                            nMaxMsgLen = nFrameLen - (20 + nTopicLen + 2 + nRidLen);
                            bMsg = new byte[nMaxMsgLen];
                            recvMsgFromSock(bMsg);

                            // check whether the response is segmented into several packets
                            incompleteMsgInfo = (IncompleteMsgInfo)mIncompletePushMsgMap[nSeqno];
                            // Notification segments are kept in mIncompletePushMsgMap, apart from
                            // the response map, under the same first, middle and last rules.
                            if (incompleteMsgInfo == null) {
                                if (!bCompleteMessage) {
                                    if (mApiLogger != null) {
                                        StringBuilder msg1 = new StringBuilder("The first packet of a long NOF message: seqno=").Append(nSeqno);
                                        msg1.Append("  len=").Append(nMsgTotalLen);
                                        msg1.Append("  segmented-len=").Append(nMaxMsgLen);
                                        mApiLogger.logMsg(ApiLogger.LOG_LEVEL_DEBUG, msg1.ToString());
                                    }
                                    // First packet
                                    mIncompletePushMsgMap.Add(nSeqno, new IncompleteMsgInfo(nMsgTotalLen, bMsg));
                                    // Only the first segment is stored; the switch is left so the
                                    // trailer is still checked.
                                    break;
                                }
                            } else {
                                if (mApiLogger != null) {
                                    StringBuilder msg2 = new StringBuilder("Append packet to the long NOF message: seqno=").Append(nSeqno);
                                    msg2.Append("  segmented-len=").Append(nMaxMsgLen);
                                    mApiLogger.logMsg(ApiLogger.LOG_LEVEL_DEBUG, msg2.ToString());
                                }
                                incompleteMsgInfo.appendMsg(bMsg);
                                if (bCompleteMessage) {
                                    // Last packet
                                    if (mApiLogger != null) {
                                        StringBuilder msg1 = new StringBuilder("Receive long NOF message done: seqno=").Append(nSeqno);
                                        msg1.Append("  msg-len=").Append(incompleteMsgInfo.getMsg().Length);
                                        mApiLogger.logMsg(ApiLogger.LOG_LEVEL_DEBUG, msg1.ToString());
                                    }
                                    bMsg = incompleteMsgInfo.getMsg();
                                    mIncompletePushMsgMap.Remove(nSeqno);
                                } else {
                                    // Still in the middle
                                    break;
                                }
                            }

                            // decompress message if required
                            if (bCompressed) {
                                // Here the raw buffer is decompressed directly with
                                // CompressionUtils. On failure the error is logged and the switch
                                // is left, which drops this notification while the trailer is
                                // still read and the loop continues.
                                long nMsgLenOld = bMsg.Length;
                                try {
                                    bMsg = CompressionUtils.decompress(bMsg);
                                } catch (Exception e) {
                                    if (mApiLogger != null) {
                                        StringBuilder msg1 = new StringBuilder("Decompress push message failed: seqno=").Append(nSeqno);
                                        msg1.Append("  msg-len=").Append(nMsgLenOld);
                                        msg1.Append("  error=").Append(e.Message);
                                        mApiLogger.logMsg(ApiLogger.LOG_LEVEL_ERROR, msg1.ToString());
                                    }
                                    break;
                                }
                                if (mApiLogger != null) {
                                    StringBuilder msg1 = new StringBuilder("Decompress push message succeeded: seqno=").Append(nSeqno);
                                    msg1.Append("  msg-len=").Append(nMsgLenOld);
                                    msg1.Append("  uncompress-len=").Append(bMsg.Length);
                                    mApiLogger.logMsg(ApiLogger.LOG_LEVEL_DEBUG, msg1.ToString());
                                }
                            }
                            // decrypt message if required
                            if (bEncrypted) {
                                long nMsgLenOld = bMsg.Length;
                                try {
                                    // The key comes from getTcpLinkSymKey; a decryption failure
                                    // drops the notification in the same way as a decompression
                                    // failure.
                                    bMsg = EncryptionUtils.decrypt(mApi.getTcpLinkSymKey(), bMsg);
                                } catch (Exception e) {
                                    if (mApiLogger != null) {
                                        StringBuilder msg1 = new StringBuilder("Decrypt push message failed: seqno=").Append(nSeqno);
                                        msg1.Append("  msg-len=").Append(nMsgLenOld);
                                        msg1.Append("  error=").Append(e.Message);
                                        mApiLogger.logMsg(ApiLogger.LOG_LEVEL_ERROR, msg1.ToString());
                                    }
                                    break;
                                }
                                if (mApiLogger != null) {
                                    StringBuilder msg1 = new StringBuilder("Decrypt push message succeeded: seqno=").Append(nSeqno);
                                    msg1.Append("  msg-len=").Append(nMsgLenOld);
                                    msg1.Append("  decrypted-len=").Append(bMsg.Length);
                                    mApiLogger.logMsg(ApiLogger.LOG_LEVEL_ERROR, msg1.ToString());
                                }
                            } 
                            // A topic containing semicolons names several topics, and each piece
                            // gets its own NofMsgVo built from the same payload array and sequence
                            // number. Split keeps empty pieces, so "a;b;" yields three values: a,
                            // b and an empty topic.
                            if (sTopic.Contains(";")) {
                                string[] topicArray = sTopic.Split(';');
                                for (int cnt = 0; cnt < topicArray.Length; cnt++) {
                                    NofMsgVo oNofMsg = new NofMsgVo(sRid, topicArray[cnt], bMsg);
                                    oNofMsg.setSeqno(nSeqno);
                                    if (mApiLogger != null) {
                                        StringBuilder msg1 = new StringBuilder("Bulk push message received: topic=").Append(oNofMsg.getTopic());
                                        msg1.Append("  rid=").Append(oNofMsg.getRid());
                                        msg1.Append("  seqno=").Append(oNofMsg.getSeqno());
                                        msg1.Append("  msg-len=").Append(oNofMsg.getMessage().Length);
                                        mApiLogger.logMsg(ApiLogger.LOG_LEVEL_DEBUG, msg1.ToString());
                                    }
                                    // One push is queued per topic, in the order the topics appear
                                    // in the string.
                                    mPushMsgQ.Enqueue(oNofMsg);
                                }
                            } else {
                                NofMsgVo oNofMsg = new NofMsgVo(sRid, sTopic, bMsg);
                                oNofMsg.setSeqno(nSeqno);
                                if (mApiLogger != null) {
                                    StringBuilder msg1 = new StringBuilder("Push message received: topic=").Append(oNofMsg.getTopic());
                                    msg1.Append("  rid=").Append(oNofMsg.getRid());
                                    msg1.Append("  seqno=").Append(oNofMsg.getSeqno());
                                    msg1.Append("  msg-len=").Append(oNofMsg.getMessage().Length);
                                    mApiLogger.logMsg(ApiLogger.LOG_LEVEL_DEBUG, msg1.ToString());
                                }
                                mPushMsgQ.Enqueue(oNofMsg);
                            }
                            break;
                        case SafeTcpLinkApi.MSG_TYPE_QMSG_NOT_AVAILABLE:
                        case SafeTcpLinkApi.MSG_TYPE_QMSG_LISTENER_RESET:
                            // These two types carry no body, so, as for an ACK, only their type
                            // and sequence number are queued for the requester.
                            MsgBaseVo oAsyncRRAckResp = new MsgBaseVo(nMsgType, nSeqno);
                            mRRMsgRecvQ.putRRMsg(nSeqno, oAsyncRRAckResp);
                            break;
                        // An async request has the notification layout without the topic, so its
                        // fixed part is 20 plus the rid length. A frame length of 300 with a
                        // 5-byte rid leaves 300 - (20 + 5) = 275 payload bytes.
                        case SafeTcpLinkApi.MSG_TYPE_ASYNC_MSG:
                            recvMsgFromSock(bFlags);
                            bEncrypted = (bFlags[0] == 1);
                            recvMsgFromSock(bFlags);
                            bCompressed = (bFlags[0] == 1);
                            recvMsgFromSock(bFlags);
                            bCompleteMessage = (bFlags[0] == 1);

                            // Read rid
                            recvMsgFromSock(bRidLen);
                            nRidLen = SafeTcpLinkUtils.convert2ByteToInt(bRidLen);
                            bRid = new byte[nRidLen];
                            recvMsgFromSock(bRid);
                            string sRrRid = Encoding.ASCII.GetString(bRid);

                            // Read msg
                            recvMsgFromSock(bMsgTotalLen);
                            nMsgTotalLen = SafeTcpLinkUtils.convert4ByteToLong(bMsgTotalLen);
                            nMaxMsgLen = nFrameLen - (20 + nRidLen);
                            bMsg = new byte[nMaxMsgLen];
                            recvMsgFromSock(bMsg);

                            // check whether the response is segmented into several packets
                            incompleteMsgInfo = (IncompleteMsgInfo)mIncompletePushMsgMap[nSeqno];
                            // Async request segments share mIncompletePushMsgMap with
                            // notifications, so a pending notification and a pending async request
                            // must not use the same sequence number.
                            if (incompleteMsgInfo == null) {
                                if (!bCompleteMessage) {
                                    if (mApiLogger != null) {
                                        StringBuilder msg1 = new StringBuilder("The first packet of a long RR message: seqno=").Append(nSeqno);
                                        msg1.Append("  len=").Append(nMsgTotalLen);
                                        msg1.Append("  segmented-len=").Append(nMaxMsgLen);
                                        mApiLogger.logMsg(ApiLogger.LOG_LEVEL_DEBUG, msg1.ToString());
                                    }
                                    // First packet
                                    mIncompletePushMsgMap.Add(nSeqno, new IncompleteMsgInfo(nMsgTotalLen, bMsg));
                                    break;
                                }
                            } else {
                                incompleteMsgInfo.appendMsg(bMsg);
                                if (bCompleteMessage) {
                                    // Last packet
                                    if (mApiLogger != null) {
                                        StringBuilder msg1 = new StringBuilder("Receive long RR message done: seqno=").Append(nSeqno);
                                        msg1.Append("  msg-len=").Append(incompleteMsgInfo.getMsg().Length);
                                        mApiLogger.logMsg(ApiLogger.LOG_LEVEL_DEBUG, msg1.ToString());
                                    }
                                    bMsg = incompleteMsgInfo.getMsg();
                                    mIncompletePushMsgMap.Remove(nSeqno);
                                } else {
                                    // Still in the middle
                                    if (mApiLogger != null) {
                                        StringBuilder msg1 = new StringBuilder("Append packet to the long RR message: seqno=").Append(nSeqno);
                                        msg1.Append("  segmented-len=").Append(nMaxMsgLen);
                                        mApiLogger.logMsg(ApiLogger.LOG_LEVEL_DEBUG, msg1.ToString());
                                    }
                                    break;
                                }
                            }

                            // Here the joined buffer length is passed as the total length, not the
                            // declared nMsgTotalLen.
                            RRMsgVo oAsyncRRMsg = new RRMsgVo(nMsgType, nSeqno, sRrRid, bCompressed, bEncrypted, bCompleteMessage, bMsg.Length, bMsg);
                            //Decompress
                            if (bCompressed) {
                                long nMsgLenOld = bMsg.Length;
                                try {
                                    // Decompression and decryption failures are logged at debug
                                    // level and drop the request by leaving the switch; the
                                    // trailer is still read and the loop goes on.
                                    oAsyncRRMsg.decompressMessage();
                                } catch (Exception e) {
                                    StringBuilder msg1 = new StringBuilder("Decompress async message failed: seqno=").Append(nSeqno);
                                    msg1.Append("  msg=").Append(e.Message);
                                    if (mApiLogger != null) mApiLogger.logMsg(ApiLogger.LOG_LEVEL_DEBUG, msg1.ToString());
                                    break;
                                }
                                if (mApiLogger != null) {
                                    StringBuilder msg1 = new StringBuilder("Decompress async message succeeded: seqno=").Append(nSeqno);
                                    msg1.Append("  msg-len=").Append(nMsgLenOld);
                                    msg1.Append("  uncompress-len=").Append(oAsyncRRMsg.getMsgTotalLen());
                                    mApiLogger.logMsg(ApiLogger.LOG_LEVEL_DEBUG, msg1.ToString());
                                }
                            }

                            // decrypt message if required
                            if (bEncrypted) {
                                long nMsgLenOld = oAsyncRRMsg.getMsgTotalLen();
                                try {
                                    oAsyncRRMsg.decryptMessage(mApi.getTcpLinkSymKey());
                                } catch (Exception e) {
			                        StringBuilder msg1 = new StringBuilder("Decrypt async message failed: seqno=").Append(nSeqno);
			                        msg1.Append("  msg=").Append(e.Message);
			                        if (mApiLogger != null) mApiLogger.logMsg(ApiLogger.LOG_LEVEL_DEBUG, msg1.ToString());
                                    break;
                                }
                                if (mApiLogger != null) {
			                        StringBuilder msg1 = new StringBuilder("Decrypt sync request message succeeded: seqno=").Append(nSeqno);
			                        msg1.Append("  msg-len=").Append(nMsgLenOld);
			                        msg1.Append("  decrypted-len=").Append(oAsyncRRMsg.getMsgTotalLen());
			                        mApiLogger.logMsg(ApiLogger.LOG_LEVEL_DEBUG, msg1.ToString());
                                }
                            }
                            // Completed async requests go to their own queue, not to the
                            // request/response queue.
                            mAsyncMsgQ.Enqueue(oAsyncRRMsg);
                            break;
                        default:
                            if (mApiLogger != null) {
                                mApiLogger.logMsg(ApiLogger.LOG_LEVEL_WARN, "Unknown message type received: type=" + nMsgType);
                            }
                            // An unknown type's body is skipped by reading and discarding
                            // nFrameLen - MSG_BASE_LEN bytes, which keeps the stream aligned for
                            // the trailer check. A frame length below the base length makes the
                            // allocation throw.
                            recvMsgFromSock(new byte[nFrameLen - SafeTcpLinkApi.MSG_BASE_LEN]);
                            break;
                    }

                    // Get trailer
                    byte[] trailer = new byte[SafeTcpLinkApi.MSG_TRAILER_LEN];
                    recvMsgFromSock(trailer);
                    // Both trailer bytes must equal the marker. A mismatch means framing was lost,
                    // so, as for a bad header, the API is cleaned up before the throw.
                    if (trailer[0] != SafeTcpLinkApi.MSG_TRAILER_BYTE || trailer[1] != SafeTcpLinkApi.MSG_TRAILER_BYTE) {
                        if (mApiLogger != null) {
                            mApiLogger.logMsg(ApiLogger.LOG_LEVEL_ERROR, "Invalid trailer read: trailer[0]=" + trailer[0] + "  trailer[1]=" + trailer[1]);
                        }
                        mApi.cleanup();
                        throw new SocketException(SafeTcpLinkApiException.ERR_SOCK_READ_FAILED);
                    }

                    // record the time stamp of the last message
                    mApi.updateTimeStamp();
                }
            } catch (Exception e) {                
                // The request/response queue is cleaned up on every exit by exception, whether
                // from a read failure, a bad marker or a rethrown decryption error.
                mRRMsgRecvQ.cleanup();
                // When terminated() has set this flag before the failure, the exception counts as
                // shutdown: it is logged at info level and not reported.
                if (mIsTerminated) {
                    if (mApiLogger != null) {
                        mApiLogger.logMsg(ApiLogger.LOG_LEVEL_INFO, "Terminating SockReiver.");
                    }
                } else {                    
                    if (mApiLogger != null) {
                        mApiLogger.logMsg(ApiLogger.LOG_LEVEL_ERROR, "Exception raised while receiving message: msg=" + e.Message);
                    }                    
                    // The listener runs only when getOnExceptionToken returns true, the receiver
                    // is not terminated and a listener is set; the token is fetched on every
                    // unexpected failure, before that check.
                    bool needNotify = mApi.getOnExceptionToken();
                    if (!mIsTerminated && mExceptionListener != null && needNotify) {
                        mExceptionListener.onException(e);
                    }
                    // API cleanup runs here even when the failing path, such as the header or
                    // trailer check, already called it before throwing.
                    mApi.cleanup();
                }
            } finally {
                // The end is logged in every case, including a normal exit after isConnected turns
                // false.
                if (mApiLogger != null) mApiLogger.logMsg(ApiLogger.LOG_LEVEL_INFO, "SockReceiver thread ended.");
            }
        } // exec()

        /// <summary>
        /// Read message from TCP stream.
        /// </summary>
        private void recvMsgFromSock(byte[] msg) {
            int nBytesRead = 0;
            int nTotalBytesRead = 0;
            // A zero-length buffer returns at once without touching the stream, which is the case
            // for an empty topic, rid or property.
            int nMsgLen = msg.Length;

            while (nTotalBytesRead < nMsgLen) {
                // Read may return fewer bytes than asked for, so the offset advances by each
                // partial count until the buffer is full; a 10-byte buffer filled by reads of 4
                // and then 6 bytes takes two calls.
                nBytesRead = mInStream.Read(msg, nTotalBytesRead, nMsgLen - nTotalBytesRead);
                // A return of 0 means the peer closed the stream. It becomes a SocketException so
                // that exec's catch handles it like any other read failure.
                if (nBytesRead <= 0) {
                    throw new SocketException(SafeTcpLinkApiException.ERR_SOCK_READ_FAILED);
                }
                nTotalBytesRead += nBytesRead;
            }
        } // recvMsgFromSock()

        /// <summary>
        /// Set an instance of exception listener.
        /// </summary>
        internal void setExceptionListener (ExceptionListener lst) {
            // This replaces the listener taken from the API in the constructor. exec reads the
            // field only when it fails, so calling this after the loop has started still takes
            // effect.
            mExceptionListener = lst;
        } // setExceptionListener
    } // class SockReceiver
} // namespace
