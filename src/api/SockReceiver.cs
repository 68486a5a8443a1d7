namespace com.calvidor.safe.tcplink.api {
    using System;
    using System.Collections;
    using System.Text;
    using System.Net.Sockets;

    using com.calvidor.safe.tcplink.vo;

    /// <summary>
    /// Thread to receives incominng messages from SafeTcpLink server from raw socket.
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
        /// Map containing incomplete message infomation.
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
        /// Map containing incomplete NOF message infomation.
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
            mApi = api;
            mRRMsgRecvQ = qr;
            mAsyncMsgQ = aq;
            mInStream = stream;
            mExceptionListener = api.getExceptionListener();
            mApiLogger = SafeTcpLinkApi.getApiLogger();
            mPushMsgQ = pq;
        } // SockReceiver()

        /// <summary>
        /// Called to notify that the thread should be terminated.
        /// </summary>
        internal void terminated () {
            mIsTerminated = true;
        } // terminated()

        /// <summary>
        /// Read message from the TCP stream.
        /// </summary>
        internal void exec () {
            if (mApiLogger != null) mApiLogger.logMsg(2, "SockReceiver thread started.");
            try {            
                while (mApi.isConnected()) {
                    // Get one message (block till message is received)
                    byte[] header = new byte[2];
                    recvMsgFromSock(header);
                    // Check the first 2 bytes of the response message.
                    // NOTE: Always check this because API server may append some heart beat
                    //       messages at the beginning of the byte stream
                    if (header[0] != (byte)0xEF || header[1] != (byte)0xEF) {
                        if (mApiLogger != null) {
                            mApiLogger.logMsg(4, "Invalid header read: header[0]=" + header[0] + "  header[1]=" + header[1]);
                        }
                        mApi.cleanup();
                        throw new SocketException(64005);
                    }

                    byte[] bMsgLen = new byte[2];
                    recvMsgFromSock(bMsgLen);
                    int nFrameLen = SafeTcpLinkUtils.convert2ByteToInt(bMsgLen);

                    byte[] bMsgType = new byte[1];
                    recvMsgFromSock(bMsgType);
                    int nMsgType = (int) bMsgType[0];

                    byte[] bSeqno = new byte[4];
                    recvMsgFromSock(bSeqno);
                    long nSeqno = SafeTcpLinkUtils.convert4ByteToLong(bSeqno);

                    // Vars
                    bool bEncrypted = false, bCompressed = false;
                    bool bCompleteMessage = true;
                    byte[] bTopic = null, bRid = null;
                    int nTopicLen = 0, nRidLen = 0;
                    byte[] bTopicLen = new byte[2], bRidLen = new byte[2];
                    byte[] bMsgTotalLen = new byte[4];
                    byte[] bMsg = null;
                    long nMsgTotalLen = 0;
                    int nMaxMsgLen = 0;
                    IncompleteMsgInfo incompleteMsgInfo = null;
                    byte[] bFlags = new byte[1];

                    switch (nMsgType) {
                        // Non NAK response
                        case 6:
                            MsgBaseVo oNonNakResp = new MsgBaseVo(nMsgType, nSeqno);
                            mRRMsgRecvQ.putRRMsg(nSeqno, oNonNakResp);
                            break;
                        // Refuse response message
                        case 7:
                            byte[] bErrCode = new byte[2];
                            recvMsgFromSock(bErrCode);
                            int nErrCode = SafeTcpLinkUtils.convert2ByteToInt(bErrCode);
                            NakRespMsgVo oRefuseResp = new NakRespMsgVo(7, nSeqno, nErrCode);
                            mRRMsgRecvQ.putRRMsg(nSeqno, oRefuseResp);
                            break;

                        case 23:
                            byte[] bErrCode23 = new byte[4];
                            recvMsgFromSock(bErrCode23);
                            int nErrCode23 = (int) SafeTcpLinkUtils.convert4ByteToLong(bErrCode23);
                            NakRespMsgVo oNakResp23 = new NakRespMsgVo(7, nSeqno, nErrCode23);
                            mRRMsgRecvQ.putRRMsg(nSeqno, oNakResp23);
                            break;
                        
                        // RR response
                        case 10:
                            recvMsgFromSock(bFlags);
                            bEncrypted = (bFlags[0] == 1);
                            recvMsgFromSock(bFlags);
                            bCompressed = (bFlags[0] == 1);
                            recvMsgFromSock(bFlags);
                            bCompleteMessage = (bFlags[0] == 1);

                            byte[] lenBuf10 = new byte[4];
                            recvMsgFromSock(lenBuf10);
                            long nMsgLen = SafeTcpLinkUtils.convert4ByteToLong(lenBuf10);
                    
                            nMaxMsgLen = nFrameLen - 18;
                            bMsg = new byte[nMaxMsgLen];
                            recvMsgFromSock(bMsg);
            
                            // check whether the response is segmented into several packets
                            incompleteMsgInfo = (IncompleteMsgInfo)mIncompleteMsgMap[nSeqno];
                            if (incompleteMsgInfo == null) {
                                if (!bCompleteMessage) {
                                    if (mApiLogger != null) {
                                        StringBuilder msg1 = new StringBuilder("The first packet of a long sync response message: seqno=").Append(nSeqno);
                                        msg1.Append("  len=").Append(nMsgLen);
                                        msg1.Append("  segmented-len=").Append(bMsg.Length);
                                        mApiLogger.logMsg(1, msg1.ToString());
                                    }
                                    // First packet
                                    mIncompleteMsgMap.Add(nSeqno, new IncompleteMsgInfo(nMsgLen, bMsg));
                                    break;
                                }
                            } else {
                                if (mApiLogger != null) {
                                    StringBuilder msg2 = new StringBuilder("Append packet to the long sync response message: seqno=").Append(nSeqno);
                                    msg2.Append("  segmented-len=").Append(bMsg.Length);
                                    mApiLogger.logMsg(1, msg2.ToString());
                                }
                                incompleteMsgInfo.appendMsg(bMsg);
                                if (bCompleteMessage) {
                                    // Last packet
                                    if (mApiLogger != null) {
                                        StringBuilder msg1 = new StringBuilder("Receive long sync response message done: seqno=").Append(nSeqno);
                                        msg1.Append("  msg-len=").Append(incompleteMsgInfo.getMsg().Length);
                                        mApiLogger.logMsg(1, msg1.ToString());
                                    }
                                    bMsg = incompleteMsgInfo.getMsg();
                                    mIncompleteMsgMap.Remove(nSeqno);
                                } else {
                                    // Still in the middle
                                    break;
                                }
                            }

                            RRMsgVo oSyncResp = new RRMsgVo(nMsgType, nSeqno, null, bCompressed, bEncrypted, bCompleteMessage, nMsgLen, bMsg);
                            if (bCompressed) {
                                long nMsgLenOld = oSyncResp.getMsgTotalLen();
                                oSyncResp.decompressMessage();
                                if (mApiLogger != null) {
                                    StringBuilder msg1 = new StringBuilder("Decompress sync response message succeeded: seqno=").Append(oSyncResp.getSeqno());
                                    msg1.Append("  msg-len=").Append(nMsgLenOld);
                                    msg1.Append("  uncompress-len=").Append(oSyncResp.getMsgTotalLen());
                                    mApiLogger.logMsg(1, msg1.ToString());
                                }
                            }
                            if (bEncrypted) {
                                long nMsgLenOld = oSyncResp.getMsgTotalLen();
                                try {
                                    oSyncResp.decryptMessage(mApi.mSymKey);
                                } catch (Exception e) {
                                    StringBuilder msg1 = new StringBuilder("Decrypt sync response message failed: seqno=").Append(nSeqno);
                                    msg1.Append("  msg=").Append(e.Message);
                                    if (mApiLogger != null) mApiLogger.logMsg(4, msg1.ToString());
                                    throw;
                                }
                                if (mApiLogger != null) {
                                    StringBuilder msg1 = new StringBuilder("Decrypt sync response message succeeded: seqno=").Append(nSeqno);
                                    msg1.Append("  msg-len=").Append(nMsgLenOld);
                                    msg1.Append("  decrypted-len=").Append(oSyncResp.getMsgTotalLen());
                                    mApiLogger.logMsg(1, msg1.ToString());
                                }
                            } 
                            mRRMsgRecvQ.putRRMsg(nSeqno, oSyncResp);
                            break;

                        case 34:
                            byte[] bMsgIdNumber = new byte[8];
                            recvMsgFromSock(bMsgIdNumber);
                            QMsgAckVo oQMsgAck = new QMsgAckVo(nMsgType, nSeqno, SafeTcpLinkUtils.convert8ByteToLong(bMsgIdNumber));
                            mRRMsgRecvQ.putRRMsg(nSeqno, oQMsgAck);
                            break;

                        // Received queue message
                        case 33:
                        case 44:
                            recvMsgFromSock(bFlags);
                            bEncrypted = (bFlags[0] == 1);
                            recvMsgFromSock(bFlags);
                            bCompressed = (bFlags[0] == 1);
                            recvMsgFromSock(bFlags);
                            bCompleteMessage = (bFlags[0] == 1);

                            // read rest of message
                            bMsgIdNumber = new byte[8];
                            recvMsgFromSock(bMsgIdNumber);

                            recvMsgFromSock(bFlags);
                            int nPriority = (int)(bFlags[0]);

                            byte[] bTtl = new byte[2];
                            recvMsgFromSock(bTtl);

                            recvMsgFromSock(bFlags);
                            int nAckMode = (int)(bFlags[0]);

                            recvMsgFromSock(bFlags);
                            bool bRedeliveryFlag = (bFlags[0] == 1);

                            string sMsgProperty = null;
                            int nPropertyLen = 0;
                            if (nMsgType == 44) {
                                byte[] bPropertyLen = new byte[2];
                                recvMsgFromSock(bPropertyLen);
                                nPropertyLen = SafeTcpLinkUtils.convert2ByteToInt(bPropertyLen);
                                byte[] bProperty = new byte[nPropertyLen];
                                recvMsgFromSock(bProperty);
                                sMsgProperty = Encoding.ASCII.GetString(bProperty);
                                nMaxMsgLen = nFrameLen - 31 - 2 - nPropertyLen;
                            } else {
                                nMaxMsgLen = nFrameLen - 31;
                            }

                            byte[] bqLenBuf = new byte[4];
                            recvMsgFromSock(bqLenBuf);
                            long nqMsgLen = SafeTcpLinkUtils.convert4ByteToLong(bqLenBuf);

                            byte[] bqMsg = new byte[nMaxMsgLen];
                            recvMsgFromSock(bqMsg);

                            // check whether the response is segmented into several packets
                            incompleteMsgInfo = (IncompleteMsgInfo)mIncompleteMsgMap[nSeqno];
                            if (incompleteMsgInfo == null) {
                                if (!bCompleteMessage) {
                                    if (mApiLogger != null) {
                                        StringBuilder msg1 = new StringBuilder("Receive the first packet of a long queue message: seqno=").Append(nSeqno);
                                        msg1.Append("  len=").Append(nqMsgLen);
                                        msg1.Append("  segmented-len=").Append(bqMsg.Length);
                                        mApiLogger.logMsg(1, msg1.ToString());
                                    }
                                    // First packet
                                    mIncompleteMsgMap.Add(nSeqno, new IncompleteMsgInfo(nqMsgLen, bqMsg));
                                    break;
                                }
                            } else {
                                if (mApiLogger != null) {
                                    StringBuilder msg2 = new StringBuilder("Append packet to the long queue message: seqno=").Append(nSeqno);
                                    msg2.Append("  segmented-len=").Append(bqMsg.Length);
                                    mApiLogger.logMsg(1, msg2.ToString());
                                }
                                incompleteMsgInfo.appendMsg(bqMsg);
                                if (bCompleteMessage) {
                                    // Last packet
                                    if (mApiLogger != null) {
                                        StringBuilder msg1 = new StringBuilder("Receive long queue message done: seqno=").Append(nSeqno);
                                        msg1.Append("  msg-len=").Append(incompleteMsgInfo.getMsg().Length);
                                        mApiLogger.logMsg(1, msg1.ToString());
                                    }
                                    bqMsg = incompleteMsgInfo.getMsg();
                                    mIncompleteMsgMap.Remove(nSeqno);
                                } else {
                                    // Still in the middle
                                    break;
                                }
                            }

                            QMsgVo qMsgVo = new QMsgVo(nSeqno, null, sMsgProperty,
                                SafeTcpLinkUtils.convert8ByteToLong(bMsgIdNumber),
                                nPriority,
                                SafeTcpLinkUtils.convert2ByteToInt(bTtl),
                                nAckMode, bCompressed, bEncrypted, bCompleteMessage,
                                nqMsgLen, 
                                bqMsg);
                            qMsgVo.setRedeliveryFlag(bRedeliveryFlag);
                            if (bCompressed) {
                                long nMsgLenOld = qMsgVo.getMsgTotalLen();
                                qMsgVo.decompressMessage();
                                if (mApiLogger != null) {
                                    StringBuilder msg1 = new StringBuilder("Decompress queue message succeeded: seqno=").Append(qMsgVo.getSeqno());
                                    msg1.Append("  msg-len=").Append(nMsgLenOld);
                                    msg1.Append("  uncompress-len=").Append(qMsgVo.getMsgTotalLen());
                                    mApiLogger.logMsg(1, msg1.ToString());
                                }
                            }
                            if (bEncrypted) {
                                long nMsgLenOld = qMsgVo.getMsgTotalLen();
                                try {
                                    qMsgVo.decryptMessage(mApi.mSymKey);
                                } catch (Exception e) {
                                    StringBuilder msg1 = new StringBuilder("Decrypt queue message failed: seqno=").Append(nSeqno);
                                    msg1.Append("  msg=").Append(e.Message);
                                    if (mApiLogger != null) mApiLogger.logMsg(4, msg1.ToString());
                                    throw;
                                }
                                if (mApiLogger != null) {
                                    StringBuilder msg1 = new StringBuilder("Decrypt queue message succeeded: seqno=").Append(nSeqno);
                                    msg1.Append("  msg-len=").Append(nMsgLenOld);
                                    msg1.Append("  decrypted-len=").Append(qMsgVo.getMsgTotalLen());
                                    mApiLogger.logMsg(1, msg1.ToString());
                                }
                            } 
                            mRRMsgRecvQ.putRRMsg(nSeqno, qMsgVo);
                            break;
                        case 8:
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
                            nMaxMsgLen = nFrameLen - (20 + nTopicLen + 2 + nRidLen);
                            bMsg = new byte[nMaxMsgLen];
                            recvMsgFromSock(bMsg);

                            // check whether the response is segmented into several packets
                            incompleteMsgInfo = (IncompleteMsgInfo)mIncompletePushMsgMap[nSeqno];
                            if (incompleteMsgInfo == null) {
                                if (!bCompleteMessage) {
                                    if (mApiLogger != null) {
                                        StringBuilder msg1 = new StringBuilder("The first packet of a long NOF message: seqno=").Append(nSeqno);
                                        msg1.Append("  len=").Append(nMsgTotalLen);
                                        msg1.Append("  segmented-len=").Append(nMaxMsgLen);
                                        mApiLogger.logMsg(1, msg1.ToString());
                                    }
                                    // First packet
                                    mIncompletePushMsgMap.Add(nSeqno, new IncompleteMsgInfo(nMsgTotalLen, bMsg));
                                    break;
                                }
                            } else {
                                if (mApiLogger != null) {
                                    StringBuilder msg2 = new StringBuilder("Append packet to the long NOF message: seqno=").Append(nSeqno);
                                    msg2.Append("  segmented-len=").Append(nMaxMsgLen);
                                    mApiLogger.logMsg(1, msg2.ToString());
                                }
                                incompleteMsgInfo.appendMsg(bMsg);
                                if (bCompleteMessage) {
                                    // Last packet
                                    if (mApiLogger != null) {
                                        StringBuilder msg1 = new StringBuilder("Receive long NOF message done: seqno=").Append(nSeqno);
                                        msg1.Append("  msg-len=").Append(incompleteMsgInfo.getMsg().Length);
                                        mApiLogger.logMsg(1, msg1.ToString());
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
                                long nMsgLenOld = bMsg.Length;
                                try {
                                    bMsg = CompressionUtils.decompress(bMsg);
                                } catch (Exception e) {
                                    if (mApiLogger != null) {
                                        StringBuilder msg1 = new StringBuilder("Decompress push message failed: seqno=").Append(nSeqno);
                                        msg1.Append("  msg-len=").Append(nMsgLenOld);
                                        msg1.Append("  error=").Append(e.Message);
                                        mApiLogger.logMsg(4, msg1.ToString());
                                    }
                                    break;
                                }
                                if (mApiLogger != null) {
                                    StringBuilder msg1 = new StringBuilder("Decompress push message succeeded: seqno=").Append(nSeqno);
                                    msg1.Append("  msg-len=").Append(nMsgLenOld);
                                    msg1.Append("  uncompress-len=").Append(bMsg.Length);
                                    mApiLogger.logMsg(1, msg1.ToString());
                                }
                            }
                            // decrypt message if required
                            if (bEncrypted) {
                                long nMsgLenOld = bMsg.Length;
                                try {
                                    bMsg = EncryptionUtils.decrypt(mApi.getTcpLinkSymKey(), bMsg);
                                } catch (Exception e) {
                                    if (mApiLogger != null) {
                                        StringBuilder msg1 = new StringBuilder("Decrypt push message failed: seqno=").Append(nSeqno);
                                        msg1.Append("  msg-len=").Append(nMsgLenOld);
                                        msg1.Append("  error=").Append(e.Message);
                                        mApiLogger.logMsg(4, msg1.ToString());
                                    }
                                    break;
                                }
                                if (mApiLogger != null) {
                                    StringBuilder msg1 = new StringBuilder("Decrypt push message succeeded: seqno=").Append(nSeqno);
                                    msg1.Append("  msg-len=").Append(nMsgLenOld);
                                    msg1.Append("  decrypted-len=").Append(bMsg.Length);
                                    mApiLogger.logMsg(4, msg1.ToString());
                                }
                            } 
                            if (sTopic.Contains(";")) {
                                string[] topicArray = sTopic.Split(Convert.ToChar(";"));
                                for (int cnt = 0; cnt < topicArray.Length; cnt++) {
                                    NofMsgVo oNofMsg = new NofMsgVo(Encoding.ASCII.GetString(bRid), topicArray[cnt], bMsg);
                                    oNofMsg.setSeqno(nSeqno);
                                    if (mApiLogger != null) {
                                        StringBuilder msg1 = new StringBuilder("Bulk push message received: topic=").Append(oNofMsg.getTopic());
                                        msg1.Append("  rid=").Append(oNofMsg.getRid());
                                        msg1.Append("  seqno=").Append(oNofMsg.getSeqno());
                                        msg1.Append("  msg-len=").Append(oNofMsg.getMessage().Length);
                                        mApiLogger.logMsg(1, msg1.ToString());
                                    }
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
                                    mApiLogger.logMsg(1, msg1.ToString());
                                }
                                mPushMsgQ.Enqueue(oNofMsg);
                            }
                            break;
                        case 38:
                        case 40:
                            MsgBaseVo oAsyncRRAckResp = new MsgBaseVo(nMsgType, nSeqno);
                            mRRMsgRecvQ.putRRMsg(nSeqno, oAsyncRRAckResp);
                            break;
                        case 12:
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
                            if (incompleteMsgInfo == null) {
                                if (!bCompleteMessage) {
                                    if (mApiLogger != null) {
                                        StringBuilder msg1 = new StringBuilder("The first packet of a long RR message: seqno=").Append(nSeqno);
                                        msg1.Append("  len=").Append(nMsgTotalLen);
                                        msg1.Append("  segmented-len=").Append(nMaxMsgLen);
                                        mApiLogger.logMsg(1, msg1.ToString());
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
                                        mApiLogger.logMsg(1, msg1.ToString());
                                    }
                                    bMsg = incompleteMsgInfo.getMsg();
                                    mIncompletePushMsgMap.Remove(nSeqno);
                                } else {
                                    // Still in the middle
                                    if (mApiLogger != null) {
                                        StringBuilder msg1 = new StringBuilder("Append packet to the long RR message: seqno=").Append(nSeqno);
                                        msg1.Append("  segmented-len=").Append(nMaxMsgLen);
                                        mApiLogger.logMsg(1, msg1.ToString());
                                    }
                                    break;
                                }
                            }

                            RRMsgVo oAsyncRRMsg = new RRMsgVo(nMsgType, nSeqno, sRrRid, bCompressed, bEncrypted, bCompleteMessage, (long)bMsg.Length, bMsg);
                            //Decompress
                            if (bCompressed) {
                                long nMsgLenOld = (long) bMsg.Length;
                                try {
                                    oAsyncRRMsg.decompressMessage();
                                } catch (Exception e) {
                                    StringBuilder msg1 = new StringBuilder("Decompress async message failed: seqno=").Append(nSeqno);
                                    msg1.Append("  msg=").Append(e.Message);
                                    if (mApiLogger != null) mApiLogger.logMsg(1, msg1.ToString());
                                    break;
                                }
                                if (mApiLogger != null) {
                                    StringBuilder msg1 = new StringBuilder("Decompress async message succeeded: seqno=").Append(nSeqno);
                                    msg1.Append("  msg-len=").Append(nMsgLenOld);
                                    msg1.Append("  uncompress-len=").Append(oAsyncRRMsg.getMsgTotalLen());
                                    mApiLogger.logMsg(1, msg1.ToString());
                                }
                            }

                            // decrypt messge if required
                            if (bEncrypted) {
                                long nMsgLenOld = oAsyncRRMsg.getMsgTotalLen();
                                try {
                                    oAsyncRRMsg.decryptMessage(mApi.getTcpLinkSymKey());
                                } catch (Exception e) {
			                        StringBuilder msg1 = new StringBuilder("Decrypt async message failed: seqno=").Append(nSeqno);
			                        msg1.Append("  msg=").Append(e.Message);
			                        if (mApiLogger != null) mApiLogger.logMsg(1, msg1.ToString());
                                    break;
                                }
                                if (mApiLogger != null) {
			                        StringBuilder msg1 = new StringBuilder("Decrypt sync request message succeeded: seqno=").Append(nSeqno);
			                        msg1.Append("  msg-len=").Append(nMsgLenOld);
			                        msg1.Append("  decrypted-len=").Append(oAsyncRRMsg.getMsgTotalLen());
			                        mApiLogger.logMsg(1, msg1.ToString());
                                }
                            }
                            mAsyncMsgQ.Enqueue(oAsyncRRMsg);
                            break;
                        default:
                            if (mApiLogger != null) {
                                mApiLogger.logMsg(3, "Unknown message type received: type=" + nMsgType);
                            }
                            recvMsgFromSock(new byte[nFrameLen - 11]);
                            break;
                    }

                    // Get trailer
                    byte[] trailer = new byte[2];
                    recvMsgFromSock(trailer);
                    if (trailer[0] != (byte)0xFE || trailer[1] != (byte)0xFE) {
                        if (mApiLogger != null) {
                            mApiLogger.logMsg(4, "Invalid trailer read: trailer[0]=" + trailer[0] + "  trailer[1]=" + trailer[1]);
                        }
                        mApi.cleanup();
                        throw new SocketException(64005);
                    }

                    // record the time stamp of the last message
                    mApi.updateTimeStamp();
                }
            } catch (Exception e) {                
                mRRMsgRecvQ.cleanup();
                if (mIsTerminated) {
                    if (mApiLogger != null) {
                        mApiLogger.logMsg(2, "Terminating SockReiver.");
                    }
                } else {                    
                    if (mApiLogger != null) {
                        mApiLogger.logMsg(4, "Exception raised while receiving message: msg=" + e.Message);
                    }                    
                    bool needNotify = mApi.getOnExceptionToken();
                    if (!mIsTerminated && mExceptionListener != null && needNotify) {
                        mExceptionListener.onException(e);
                    }
                    mApi.cleanup();
                }
            } finally {
                if (mApiLogger != null) mApiLogger.logMsg(2, "SockReceiver thread ended.");
            }
        } // exec()

        /// <summary>
        /// Read message from TCP stream.
        /// </summary>
        private void recvMsgFromSock(byte[] msg) {
            int nBytesRead = 0;
            int nTotalBytesRead = 0;
            int nMsgLen = msg.Length;

            while (nTotalBytesRead < nMsgLen) {
                nBytesRead = mInStream.Read(msg, nTotalBytesRead, nMsgLen - nTotalBytesRead);
                if (nBytesRead <= 0) {
                    throw new SocketException(64005);
                }
                nTotalBytesRead += nBytesRead;
            }
        } // recvMsgFromSock()

        /// <summary>
        /// Set an instance of exception listener.
        /// </summary>
        internal void setExceptionListener (ExceptionListener lst) {
            mExceptionListener = lst;
        } // setExceptionListener
    } // class SockReceiver
} // namespace
