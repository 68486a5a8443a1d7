/*
 * Runs the send side of a connection. A loop takes messages from a send queue, turns each into a
 * framed byte record and writes it to the network stream until the connection drops, a QUIT
 * message arrives or an exception is raised. Each frame starts with two header bytes, a 2-byte
 * length that counts the whole frame including header and trailer, a type byte and a 4-byte seqno,
 * and ends with two trailer bytes. When the queue stays empty for the alive-check interval, the
 * loop sends alive-check frames instead and waits on the reply queue for an answer. If no answer
 * comes, it cleans up the API. Large request and queue payloads are cut into segments, each sent
 * as its own frame.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using com.calvidor.safe.tcplink.vo;

namespace com.calvidor.safe.tcplink.api
{
    class SockSender
    {
        /// <summary>
        /// Source of outgoing messages. exec blocks on it with a timeout and treats a null result
        /// as idle time.
        /// </summary>
        private InnerMsgQ<MsgBaseVo> mSndMsgQ = null;
        private NetworkStream mOutStream = null;
        private SafeTcpLinkApi mApi = null;
        /// <summary>
        /// Reply queue, used here only for alive checks. The sender registers itself for a seqno
        /// and then waits there for the matching reply.
        /// </summary>
        private RRMsgQ mRcvMsgQ = null;
        /// <summary>
        /// Taken from the API in the constructor and replaceable through setExceptionListener. exec
        /// reads it only after it catches an exception.
        /// </summary>
        private ExceptionListener mExceptionListener = null;
        /// <summary>
        /// Every log call checks this for null, so the sender runs without a logger as well.
        /// </summary>
        private ApiLogger mApiLogger = null;

        /// <summary>
        /// The listener and logger are read once here. A later change on the API side reaches this
        /// sender only through setExceptionListener.
        /// </summary>
        internal SockSender(SafeTcpLinkApi api, InnerMsgQ<MsgBaseVo> qs, RRMsgQ qr, NetworkStream stream)
        {
            mApi = api;
            mSndMsgQ = qs;
            mRcvMsgQ = qr;
            mOutStream = stream;
            mExceptionListener = api.getExceptionListener();
            mApiLogger = SafeTcpLinkApi.getApiLogger();
        }

        /// <summary>
        /// Thread body. It loops while the API reports a connection. It ends after QUIT, after
        /// finding the connection closed, or after an exception has been reported and the API
        /// cleaned up.
        /// </summary>
        internal void exec()
        {
            if (mApiLogger != null)
            {
                mApiLogger.logMsg(ApiLogger.LOG_LEVEL_INFO, "SockSender thread stareted.");
            }

            // Converts seconds to milliseconds. For example, an interval of 30 gives 30000. The
            // value is used both as the queue wait and as each alive-check reply wait.
            int interval = mApi.getAliveChekcInterval() * 1000;
            try
            {
                while (mApi.isConnected())
                {
                    // Returns null when nothing arrives within the interval, and that null
                    // triggers the alive check below.
                    MsgBaseVo vo = mSndMsgQ.Dequeue(interval);
                    // The connection can close while Dequeue is blocked, so the state is checked
                    // again before anything is written. A message dequeued at that moment is not
                    // sent.
                    if (!mApi.isConnected())
                    {
                        if (mApiLogger != null)
                        {
                            string msg = null;
                            // A null or QUIT message means an ordinary shutdown. Any other message
                            // is logged with its seqno as not sent.
                            if (vo == null || vo.getMsgType() == SafeTcpLinkApi.MSG_TYPE_QUIT)
                            {
                                msg = "terminating SockSender.";
                            } else
                            {
                                msg = "Connection reset while sending sync request: seqno=" + vo.getSeqno();
                            }
                            mApiLogger.logMsg(ApiLogger.LOG_LEVEL_WARN, msg);
                        }
                        break;
                    }
                    // Idle path. It makes up to getAliveCheckCount attempts, each with a fresh
                    // seqno and a full interval wait.
                    if (vo == null)
                    {
                        bool alive_check_ok = false;
                        for (int i = 0; i < mApi.getAliveCheckCount(); ++i)
                        {
                            // Each attempt takes a new seqno from the API, so each wait below is
                            // tied to its own attempt.
                            long seqno = mApi.getSeqno();
                            // The requestor and seqno are set before the frame goes out, so the
                            // wait that follows is for this attempt's reply.
                            mRcvMsgQ.setRequestor(this, seqno);
                            // An alive check is a header-only frame with no body and length
                            // MSG_BASE_LEN.
                            writeMsg2Sock(SafeTcpLinkApi.MSG_TYPE_ALIVE_CHECK, SafeTcpLinkApi.MSG_BASE_LEN, seqno, null);
                            if (mApiLogger != null)
                            {
                                mApiLogger.logMsg(ApiLogger.LOG_LEVEL_DEBUG,
                                    "Alive check message sent: loop-count=" + (i + 1) + "  seqno=" + seqno);
                            }
                            MsgBaseVo retVo = mRcvMsgQ.getRRMsg(this, seqno, interval);
                            // No reply arrived within the interval, so the next attempt is made
                            // with a new seqno.
                            if (retVo == null)
                            {
                                continue;
                            }
                            if (mApiLogger != null)
                            {
                                mApiLogger.logMsg(ApiLogger.LOG_LEVEL_DEBUG,
                                    "Alive check ack received: seqno=" + seqno);
                            }
                            // A reply counts as proof the peer is alive. The API timestamp is
                            // refreshed and no further attempts are sent.
                            mApi.updateTimeStamp();
                            alive_check_ok = true;
                            break;
                        }
                        // Reached when every attempt timed out or the count was zero. After
                        // cleanup, continue sends control back to the isConnected test.
                        if (!alive_check_ok)
                        {
                            mApi.cleanup();
                        }
                        continue;
                    }

                    // Each case builds and writes its own frame. A break inside a case ends only
                    // that message, and the loop moves on to the next. A cast to the wrong message
                    // class throws and ends the sender through the outer catch.
                    switch (vo.getMsgType())
                    {
                        case SafeTcpLinkApi.MSG_TYPE_CONNECT:
                            ConnReqMsgVo c_req = (ConnReqMsgVo)vo;
                            // The length counts the fixed frame plus the connect body returned by
                            // getConnMsg.
                            int req_len = SafeTcpLinkApi.MSG_BASE_LEN + c_req.getMsgLen();
                            writeMsg2Sock(c_req.getMsgType(), req_len, c_req.getSeqno(), c_req.getConnMsg());
                            break;

                        case SafeTcpLinkApi.MSG_TYPE_DISCONNECT:
                            // A disconnect request is a header-only frame.
                            writeMsg2Sock(vo.getMsgType(), SafeTcpLinkApi.MSG_BASE_LEN, vo.getSeqno(), null);
                            break;

                        case SafeTcpLinkApi.MSG_TYPE_SYNC_REQUEST:
                            RRMsgVo rr_vo = (RRMsgVo)vo;
                            // Encryption runs before compression, so compression works on the
                            // encrypted bytes. A failure in either step logs a warning and drops
                            // only this message through break.
                            if (rr_vo.getEncryptionFlag())
                            {
                                long save_len = rr_vo.getMsgTotalLen();
                                try
                                {
                                    // Uses the API's symmetric key field. The total length is read
                                    // again afterwards so the log can show both sizes.
                                    rr_vo.encryptMessage(mApi.mSymKey);
                                    if (mApiLogger != null)
                                    {
                                        StringBuilder sb = new StringBuilder("Encrypt sync request succeeded: seqno=").Append(rr_vo.getSeqno());
                                        sb.Append("  msg-len=").Append(save_len);
                                        sb.Append("  encrypted-len=").Append(rr_vo.getMsgTotalLen());
                                        mApiLogger.logMsg(ApiLogger.LOG_LEVEL_DEBUG, sb.ToString());
                                    }
                                }
                                catch (Exception e)
                                {
                                    if (mApiLogger != null)
                                    {
                                        StringBuilder sb = new StringBuilder("Encrypt sync request failed and dropped: seqno=").Append(rr_vo.getSeqno());
                                        sb.Append("  msg-len=").Append(save_len);
                                        sb.Append("  msg=").Append(e.Message);
                                        mApiLogger.logMsg(ApiLogger.LOG_LEVEL_WARN, sb.ToString());
                                    }
                                    break;
                                }
                            }
                            if (rr_vo.getCompressionFlag())
                            {
                                // A compression failure drops the message even though encryption
                                // has already changed it, and no frame is sent for it.
                                long save_len = rr_vo.getMsgTotalLen();
                                try
                                {
                                    rr_vo.compressMessage();
                                    if (mApiLogger != null)
                                    {
                                        StringBuilder sb = new StringBuilder("Compress sync request succeeded: seqno=").Append(rr_vo.getSeqno());
                                        sb.Append("  msg-len=").Append(save_len);
                                        sb.Append("  compressed-len=").Append(rr_vo.getMsgTotalLen());
                                        mApiLogger.logMsg(ApiLogger.LOG_LEVEL_DEBUG, sb.ToString());
                                    }
                                }
                                catch (Exception e)
                                {
                                    if (mApiLogger != null)
                                    {
                                        StringBuilder sb = new StringBuilder("Compress sync request failed and dropped: seqno=").Append(rr_vo.getSeqno());
                                        sb.Append("  msg-len=").Append(save_len);
                                        sb.Append("  msg=").Append(e.Message);
                                        mApiLogger.logMsg(ApiLogger.LOG_LEVEL_WARN, sb.ToString());
                                    }
                                    break;
                                }
                            }
                            // Each pass sends at most MAX_PACKET_SIZE bytes, and eom becomes 1
                            // only on the pass whose remainder fits. If MAX_PACKET_SIZE were 1000,
                            // a 2500-byte message would go out as 1000, 1000 and 500 bytes with
                            // eom 0, 0, 1. A zero-length message sends no frame at all.
                            int seg_pos = 0;
                            byte[] seg_msg = null;
                            int eom = 0;
                            // The flags are read after the transforms and sent as 1 or 0 in every
                            // segment.
                            int compress = (rr_vo.getCompressionFlag()) ? 1 : 0;
                            int encrypt = (rr_vo.getEncryptionFlag()) ? 1 : 0;
                            while (seg_pos < rr_vo.getMsgTotalLen())
                            {
                                int len = (int)(rr_vo.getMsgTotalLen() - seg_pos);
                                if (len > SafeTcpLinkApi.MAX_PACKET_SIZE)
                                {
                                    len = SafeTcpLinkApi.MAX_PACKET_SIZE;
                                } else
                                {
                                    eom = 1;
                                }

                                if (mApiLogger != null)
                                {
                                    // The log wording is chosen by total length, so every segment
                                    // of a large message is logged as segmented.
                                    if (rr_vo.getMsgTotalLen() > SafeTcpLinkApi.MAX_PACKET_SIZE)
                                    {
                                        mApiLogger.logMsg(ApiLogger.LOG_LEVEL_DEBUG, "Sending segmented RR message: seqno=" + rr_vo.getSeqno()
                                        + "  msg-len=" + rr_vo.getMsgTotalLen() + "  segmented-len=" + len);
                                    } else
                                    {
                                        mApiLogger.logMsg(ApiLogger.LOG_LEVEL_DEBUG, "Sending RR message..." + "seqno="
                                            + rr_vo.getSeqno() + "  msg-len=" + rr_vo.getMsgTotalLen());
                                    }
                                }

                                // Every segment repeats the seqno, flags, saclet id and full
                                // message length. Only the payload slice and eom differ between
                                // segments.
                                seg_msg = new byte[len];
                                Array.Copy(rr_vo.getMessage(), seg_pos, seg_msg, 0, len);
                                // The frame length is 20 fixed bytes plus the saclet id's UTF-8
                                // byte count plus the segment length.
                                writeRRMsg2Sock(vo.getMsgType(), SafeTcpLinkApi.MSG_SYNC_REQ_BASE_LEN + Encoding.UTF8.GetByteCount(rr_vo.getSacletId()) + len, rr_vo.getSeqno(),
                                    compress, encrypt, eom, rr_vo.getSacletId(), rr_vo.getMsgTotalLen(), seg_msg);
                                // Advances by the bytes just sent. After the eom segment, seg_pos
                                // equals the total and the loop ends.
                                seg_pos += len;
                            }
                            break;

                        case SafeTcpLinkApi.MSG_TYPE_QUIT:
                            if (mApiLogger != null)
                            {
                                mApiLogger.logMsg(ApiLogger.LOG_LEVEL_INFO, "Terminating SockSender.");
                            }
                            // Type 61 is the shutdown signal. It cleans up the send queue and
                            // ends this thread.
                            mSndMsgQ.cleanup();
                            // Returning from inside the try skips the final thread-ended log, so
                            // only the Terminating message marks this exit.
                            return;

                        case SafeTcpLinkApi.MSG_TYPE_QSND_MSG:
                            QSndMsgVo qs_vo = (QSndMsgVo)vo;
                            // Properties, when present, are sent UTF-8 encoded and switch the
                            // frame type to the property variant.
                            string properties = qs_vo.getMsgProperty();
                            byte[] prop_bytes = null;
                            if (properties != null)
                            {
                                prop_bytes = Encoding.UTF8.GetBytes(properties);
                            }
                            // Same encrypt-then-compress order as sync requests, but encryption
                            // here takes no key argument.
                            if (qs_vo.getEncryptionFlag())
                            {
                                long save_len = qs_vo.getMsgTotalLen();
                                try
                                {
                                    qs_vo.encryptMessage();
                                    if (mApiLogger != null)
                                    {
                                        StringBuilder sb = new StringBuilder("Encrypt sync request succeeded: seqno=").Append(qs_vo.getSeqno());
                                        sb.Append("  msg-len=").Append(save_len);
                                        sb.Append("  encrypted-len=").Append(qs_vo.getMsgTotalLen());
                                        mApiLogger.logMsg(ApiLogger.LOG_LEVEL_DEBUG, sb.ToString());
                                    }
                                }
                                catch (Exception e)
                                {
                                    if (mApiLogger != null)
                                    {
                                        StringBuilder sb = new StringBuilder("Encrypt send queue message failed and dropped: seqno=").Append(qs_vo.getSeqno());
                                        sb.Append("  msg-len=").Append(save_len);
                                        sb.Append("  msg=").Append(e.Message);
                                        mApiLogger.logMsg(ApiLogger.LOG_LEVEL_WARN, sb.ToString());
                                    }
                                    break;
                                }
                            }
                            if (qs_vo.getCompressionFlag())
                            {
                                long save_len = qs_vo.getMsgTotalLen();
                                try
                                {
                                    // Only an IOException from compressMessage drops the message
                                    // here. Any other exception goes to the outer catch and ends
                                    // the sender.
                                    qs_vo.compressMessage();
                                    if (mApiLogger != null)
                                    {
                                        StringBuilder sb = new StringBuilder("Compress sync request succeeded: seqno=").Append(qs_vo.getSeqno());
                                        sb.Append("  msg-len=").Append(save_len);
                                        sb.Append("  compressed-len=").Append(qs_vo.getMsgTotalLen());
                                        mApiLogger.logMsg(ApiLogger.LOG_LEVEL_DEBUG, sb.ToString());
                                    }
                                }
                                catch (IOException e)
                                {
                                    if (mApiLogger != null)
                                    {
                                        StringBuilder sb = new StringBuilder("Compress send queue message failed and dropped: seqno=").Append(qs_vo.getSeqno());
                                        sb.Append("  msg-len=").Append(save_len);
                                        sb.Append("  msg=").Append(e.Message);
                                        mApiLogger.logMsg(ApiLogger.LOG_LEVEL_WARN, sb.ToString());
                                    }
                                    break;
                                }
                            }
                            // Same segmenting as for sync requests, except that a message fitting
                            // in one segment logs nothing.
                            int qs_seg_pos = 0;
                            byte[] qs_seg_msg = null;
                            int qs_eom = 0;
                            int qs_compress = (qs_vo.getCompressionFlag()) ? 1 : 0;
                            int qs_encrypt = (qs_vo.getEncryptionFlag()) ? 1 : 0;
                            while (qs_seg_pos < qs_vo.getMsgTotalLen())
                            {
                                int len = (int)(qs_vo.getMsgTotalLen() - qs_seg_pos);
                                if (len > SafeTcpLinkApi.MAX_PACKET_SIZE)
                                {
                                    len = SafeTcpLinkApi.MAX_PACKET_SIZE;
                                } else
                                {
                                    qs_eom = 1;
                                }

                                if (mApiLogger != null)
                                {
                                    if (qs_vo.getMsgTotalLen() > SafeTcpLinkApi.MAX_PACKET_SIZE)
                                    {
                                        StringBuilder sb = new StringBuilder("Sending segmented queue message: seqno=").Append(qs_vo.getSeqno());
                                        sb.Append("  msg-len=").Append(qs_vo.getMsgTotalLen());
                                        sb.Append("  segmented-len=").Append(len);
                                        mApiLogger.logMsg(ApiLogger.LOG_LEVEL_DEBUG, sb.ToString());
                                    }
                                }
                                qs_seg_msg = new byte[len];
                                Array.Copy(qs_vo.getMessage(), qs_seg_pos, qs_seg_msg, 0, len);
                                // The queue name is encoded again on each pass. Its UTF-8 byte
                                // count, not its char count, goes into both the frame length and
                                // the name prefix.
                                byte[] qnameData = Encoding.UTF8.GetBytes(qs_vo.getQName());
                                int total_len = SafeTcpLinkApi.MSG_QSND_MSG_BASE_LEN + qnameData.Length + len;
                                // Properties add a 2-byte length prefix plus their bytes. The
                                // fixed fields written below total 24 bytes. These are header 2,
                                // length 2, type 1, seqno 4, four flag and priority bytes, ttl 2,
                                // redelivery 1, name length 2, total length 4 and trailer 2.
                                if (properties != null)
                                {
                                    total_len += 2 + prop_bytes.Length;
                                }
                                // The frame is built in memory, then written to the socket in one
                                // Write and flushed. Writer and buffer are closed even when the
                                // write throws.
                                MemoryStream outS = new MemoryStream();
                                BinaryWriter writer = new BinaryWriter(outS);
                                try
                                {
                                    writer.Write(SafeTcpLinkApi.MSG_HEADER_BYTE);
                                    writer.Write(SafeTcpLinkApi.MSG_HEADER_BYTE);
                                    writer.Write(SafeTcpLinkUtils.convertIntTo2Byte(total_len));
                                    if (properties == null)
                                    {
                                        writer.Write((byte)SafeTcpLinkApi.MSG_TYPE_QSND_MSG);
                                    }
                                    else {
                                        writer.Write((byte)SafeTcpLinkApi.MSG_TYPE_QSND_PROPERTY_MSG);
                                    }
                                    writer.Write(SafeTcpLinkUtils.convertLongTo4Byte(qs_vo.getSeqno()));
                                    writer.Write((byte)qs_encrypt);
                                    writer.Write((byte)qs_compress);
                                    writer.Write((byte)qs_eom);
                                    // Priority goes out as a single byte and ttl as 2 bytes.
                                    writer.Write((byte)qs_vo.getPriority());
                                    writer.Write(SafeTcpLinkUtils.convertIntTo2Byte(qs_vo.getTtl()));
                                    int redeliv_flag = (qs_vo.getRedeliveryFlag()) ? 1 : 0;
                                    writer.Write((byte)redeliv_flag);
                                    writer.Write(SafeTcpLinkUtils.convertIntTo2Byte(qnameData.Length));
                                    writer.Write(qnameData);
                                    if (properties != null)
                                    {
                                        writer.Write(SafeTcpLinkUtils.convertIntTo2Byte(prop_bytes.Length));
                                        writer.Write(prop_bytes);
                                    }
                                    // The full message length, not the segment length, is written
                                    // into every segment.
                                    writer.Write(SafeTcpLinkUtils.convertLongTo4Byte(qs_vo.getMsgTotalLen()));
                                    writer.Write(qs_seg_msg);
                                    writer.Write(SafeTcpLinkApi.MSG_TRAILER_BYTE);
                                    writer.Write(SafeTcpLinkApi.MSG_TRAILER_BYTE);
                                    byte[] wdata = outS.ToArray();
                                    mOutStream.Write(wdata, 0, wdata.Length);
                                    mOutStream.Flush();
                                }
                                finally {
                                    writer.Close();
                                    outS.Close();
                                }
                                qs_seg_pos += len;
                            }
                            break;

                        case SafeTcpLinkApi.MSG_TYPE_QRCV_MSG:
                        case SafeTcpLinkApi.MSG_TYPE_QRCV_MSG_NOWAIT:
                        case SafeTcpLinkApi.MSG_TYPE_QRCV_MSG_PIGGYBACK:
                        case SafeTcpLinkApi.MSG_TYPE_QRCV_SELECTOR_MSG:
                        case SafeTcpLinkApi.MSG_TYPE_QRCV_SELECTOR_MSG_NOWAIT:
                        case SafeTcpLinkApi.MSG_TYPE_QRCV_SELECTOR_MSG_PIGGYBACK:
                        case SafeTcpLinkApi.MSG_TYPE_QRCV_SELECTOR_MSG_NOWAIT_LISTENER:
                            // Receive requests carry no payload, so there is no segmenting and
                            // each request is one frame.
                            QRcvMsgVo qr_vo = (QRcvMsgVo)vo;
                            MemoryStream outS2 = new MemoryStream();
                            BinaryWriter writer2 = new BinaryWriter(outS2);
                            try
                            {
                                writer2.Write(SafeTcpLinkApi.MSG_HEADER_BYTE);
                                writer2.Write(SafeTcpLinkApi.MSG_HEADER_BYTE);
                                int total_len = 0;
                                // Types 41 and 46 reserve 8 more bytes than the others (24 versus
                                // 16) for the 8-byte piggyback id they write.
                                if (vo.getMsgType() == SafeTcpLinkApi.MSG_TYPE_QRCV_MSG_PIGGYBACK
                                    || vo.getMsgType() == SafeTcpLinkApi.MSG_TYPE_QRCV_SELECTOR_MSG_PIGGYBACK) {
                                    total_len = 24 + qr_vo.getQName().Length;
                                } else
                                {
                                    total_len = 16 + qr_vo.getQName().Length;
                                }
                                // The selector is ASCII encoded and adds its own 2-byte length
                                // prefix to the frame length.
                                string msgSelector = qr_vo.getMsgSelector();
                                byte[] msgSelectorBytes = null;
                                if (msgSelector != null)
                                {
                                    msgSelectorBytes = Encoding.ASCII.GetBytes(msgSelector);
                                    total_len += 2 + msgSelectorBytes.Length;
                                }
                                writer2.Write(SafeTcpLinkUtils.convertIntTo2Byte(total_len));
                                writer2.Write((byte)vo.getMsgType());
                                writer2.Write(SafeTcpLinkUtils.convertLongTo4Byte(qr_vo.getSeqno()));
                                writer2.Write(SafeTcpLinkUtils.convertIntTo2Byte(qr_vo.getTimeout()));
                                // Timeout goes out as 2 bytes and acknowledge mode as one byte.
                                writer2.Write((byte)qr_vo.getAcknowledgeMode());
                                if (vo.getMsgType() == SafeTcpLinkApi.MSG_TYPE_QRCV_MSG_PIGGYBACK || vo.getMsgType() == SafeTcpLinkApi.MSG_TYPE_QRCV_SELECTOR_MSG_PIGGYBACK)
                                {
                                    writer2.Write(SafeTcpLinkUtils.convertLongTo8Byte(qr_vo.getPiggybackMsgId()));
                                }
                                // The name length uses the string's char count. For ASCII names
                                // this equals the number of bytes written next.
                                writer2.Write(SafeTcpLinkUtils.convertIntTo2Byte(qr_vo.getQName().Length));
                                writer2.Write(Encoding.ASCII.GetBytes(qr_vo.getQName()));
                                if (msgSelector != null)
                                {
                                    writer2.Write(SafeTcpLinkUtils.convertIntTo2Byte(msgSelectorBytes.Length));
                                    writer2.Write(msgSelectorBytes);
                                }
                                writer2.Write(SafeTcpLinkApi.MSG_TRAILER_BYTE);
                                writer2.Write(SafeTcpLinkApi.MSG_TRAILER_BYTE);
                                byte[] wdata = outS2.ToArray();
                                mOutStream.Write(wdata, 0, wdata.Length);
                                mOutStream.Flush();
                            }
                            finally {
                                writer2.Close();
                                outS2.Close();
                            }
                            break;

                        case SafeTcpLinkApi.MSG_TYPE_QMSG_COMMIT:
                            // The commit body is a 2-byte name length followed by the ASCII queue
                            // name.
                            byte[] cq_name = Encoding.ASCII.GetBytes(((InstructQMsgVo)vo).getQName());
                            byte[] cq_body = new byte[2 + cq_name.Length];
                            Array.Copy(SafeTcpLinkUtils.convertIntTo2Byte(cq_name.Length), 0, cq_body, 0, 2);
                            Array.Copy(cq_name, 0, cq_body, 2, cq_name.Length);
                            // 13 is the 11 framing bytes plus the 2-byte queue name length.
                            writeMsg2Sock(vo.getMsgType(), 13 + cq_name.Length, vo.getSeqno(), cq_body);
                            break;

                        case SafeTcpLinkApi.MSG_TYPE_QMSG_RESET_LISTENER_REQ:
                            ResetQListenerMsgVo rq_vo = (ResetQListenerMsgVo)vo;
                            byte[] rq_name = Encoding.ASCII.GetBytes(rq_vo.getQName());
                            // Body layout: ack mode at offset 0, the 4-byte original seqno at 1 to
                            // 4, the 2-byte name length at 5 to 6, and the name from offset 7.
                            byte[] rq_body = new byte[7 + rq_name.Length];
                            rq_body[0] = (byte)rq_vo.getAckMode();
                            Array.Copy(SafeTcpLinkUtils.convertLongTo4Byte(rq_vo.getOrgSeqno()), 0, rq_body, 1, 4);
                            Array.Copy(SafeTcpLinkUtils.convertIntTo2Byte(rq_name.Length), 0, rq_body, 5, 2);
                            Array.Copy(rq_name, 0, rq_body, 7, rq_name.Length);
                            // 18 is the 11 framing bytes plus ack mode, the listener's seqno and
                            // the queue name length.
                            writeMsg2Sock(vo.getMsgType(), 18 + rq_name.Length, vo.getSeqno(), rq_body);
                            break;

                        case SafeTcpLinkApi.MSG_TYPE_SUBSCRIBE:
                        case SafeTcpLinkApi.MSG_TYPE_UNSUBSCRIBE:
                            SubscribeReqMsgVo sreq_vo = (SubscribeReqMsgVo)vo;
                            // Subscribe and unsubscribe share one layout, with the rid and
                            // destination ASCII encoded.
                            writeSubUnsubMsg(vo.getMsgType(), vo.getSeqno(),
                                Encoding.ASCII.GetBytes(sreq_vo.getRid()), Encoding.ASCII.GetBytes(sreq_vo.getDest()));
                            break;

                        default:
                            // Unrecognised types are logged and skipped, and the loop keeps
                            // running.
                            if (mApiLogger != null)
                            {
                                mApiLogger.logMsg(ApiLogger.LOG_LEVEL_WARN, "Unknown message type in send queue: type=" + vo.getMsgType());
                            }
                            break;
                    }
                }
            } catch (Exception e)
            {
                // Receives any exception from a write, a cast, or a transform outside the inner
                // catches. The listener is called only when one is set and the API's exception
                // token is granted. Cleanup runs in either case.
                if (mApiLogger != null)
                {
                    mApiLogger.logMsg(ApiLogger.LOG_LEVEL_ERROR, "Exception raised while sending message: msg=" + e.Message);
                }
                bool on_exception_flag = mApi.getOnExceptionToken();
                if (mExceptionListener != null && on_exception_flag)
                {
                    mExceptionListener.onException(e);
                }
                mApi.cleanup();
            }
            // Reached after a break on a lost connection, after the loop condition fails, or after
            // the catch, but not after QUIT.
            if (mApiLogger != null)
            {
                mApiLogger.logMsg(ApiLogger.LOG_LEVEL_INFO, "SockSender thread ended.");
            }
        }

        /// <summary>
        /// Writes a generic frame: header, length, type, 4-byte seqno, the body if not null, then
        /// trailer. The caller's len must count the whole frame. A null body gives the header-only
        /// form used by alive checks and disconnects.
        /// </summary>
        private void writeMsg2Sock(int type, int len, long seqno, byte[] msg)
        {
            MemoryStream outS = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(outS);
            try
            {
                writer.Write(SafeTcpLinkApi.MSG_HEADER_BYTE);
                writer.Write(SafeTcpLinkApi.MSG_HEADER_BYTE);
                writer.Write(SafeTcpLinkUtils.convertIntTo2Byte(len));
                writer.Write((byte)type);
                writer.Write(SafeTcpLinkUtils.convertLongTo4Byte(seqno));
                if (msg != null)
                {
                    writer.Write(msg);
                }
                writer.Write(SafeTcpLinkApi.MSG_TRAILER_BYTE);
                writer.Write(SafeTcpLinkApi.MSG_TRAILER_BYTE);
                // The frame is assembled in memory first so it reaches the stream in one Write
                // followed by Flush.
                byte[] wdata = outS.ToArray();
                mOutStream.Write(wdata, 0, wdata.Length);
                mOutStream.Flush();
            } finally {
                // Closed even when the socket write throws, and that exception still propagates up
                // to exec.
                writer.Close();
                outS.Close();
            }
        }

        /// <summary>
        /// Writes one request segment. After the seqno come the encryption, compression and eom
        /// flags in that order, which is not the parameter order. Then come the saclet id with its
        /// length prefix, the full message length and the segment bytes.
        /// </summary>
        private void writeRRMsg2Sock(int type, int len, long seqno, int compression, int encryption, int eom, string saclet_id, long rr_msg_len, byte[] msg)
        {
            MemoryStream outS = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(outS);
            try
            {
                writer.Write(SafeTcpLinkApi.MSG_HEADER_BYTE);
                writer.Write(SafeTcpLinkApi.MSG_HEADER_BYTE);
                writer.Write(SafeTcpLinkUtils.convertIntTo2Byte(len));
                writer.Write((byte)type);
                writer.Write(SafeTcpLinkUtils.convertLongTo4Byte(seqno));
                writer.Write((byte)encryption);
                writer.Write((byte)compression);
                writer.Write((byte)eom);
                // The id length prefix counts the UTF-8 bytes written after it.
                writer.Write(SafeTcpLinkUtils.convertIntTo2Byte(Encoding.UTF8.GetByteCount(saclet_id)));
                writer.Write(Encoding.UTF8.GetBytes(saclet_id));
                // rr_msg_len is the whole message length, repeated in every segment.
                writer.Write(SafeTcpLinkUtils.convertLongTo4Byte(rr_msg_len));
                writer.Write(msg);
                writer.Write(SafeTcpLinkApi.MSG_TRAILER_BYTE);
                writer.Write(SafeTcpLinkApi.MSG_TRAILER_BYTE);
                byte[] wdata = outS.ToArray();
                mOutStream.Write(wdata, 0, wdata.Length);
                mOutStream.Flush();
            }
            finally
            {
                writer.Close();
                outS.Close();
            }
        }

        /// <summary>
        /// Replaces the listener taken in the constructor. exec reads the field only when it
        /// catches, so a change made before that point is the one used.
        /// </summary>
        internal void setExceptionListener(ExceptionListener lst)
        {
            mExceptionListener = lst;
        }

        /// <summary>
        /// Subscribe frame. Its fixed part is 15 bytes: header 2, length 2, type 1, seqno 4, two
        /// 2-byte prefixes and trailer 2. The rid and topic bytes come on top of that.
        /// </summary>
        private void writeSubUnsubMsg(int type, long seqno, byte[] rid, byte[] topic)
        {
            MemoryStream outS = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(outS);
            try
            {
                writer.Write(SafeTcpLinkApi.MSG_HEADER_BYTE);
                writer.Write(SafeTcpLinkApi.MSG_HEADER_BYTE);
                // The length is built from the byte arrays' lengths, so it matches what is
                // written.
                int total_len = SafeTcpLinkApi.MSG_SUBSCRIBE_BASE_LEN + rid.Length + topic.Length;
                writer.Write(SafeTcpLinkUtils.convertIntTo2Byte(total_len));
                writer.Write((byte)type);
                writer.Write(SafeTcpLinkUtils.convertLongTo4Byte(seqno));
                writer.Write(SafeTcpLinkUtils.convertIntTo2Byte(rid.Length));
                writer.Write(rid);
                writer.Write(SafeTcpLinkUtils.convertIntTo2Byte(topic.Length));
                writer.Write(topic);
                writer.Write(SafeTcpLinkApi.MSG_TRAILER_BYTE);
                writer.Write(SafeTcpLinkApi.MSG_TRAILER_BYTE);
                byte[] wdata = outS.ToArray();
                mOutStream.Write(wdata, 0, wdata.Length);
                mOutStream.Flush();
            }
            finally
            {
                writer.Close();
                outS.Close();
            }
        }

        /// <summary>
        /// Formats each byte as two lowercase hex digits and a space, so bytes 0x0a and 0xff give
        /// 0a ff with a trailing space. The capacity of three chars per byte is exactly the output
        /// length.
        /// </summary>
        private string getHexString(byte[] data)
        {
            StringBuilder sb = new StringBuilder(data.Length * 3);
            foreach (byte b in data) sb.AppendFormat("{0:x2} ", b);
            return sb.ToString();
        }
    }
}
