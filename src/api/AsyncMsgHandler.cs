/*
 * Takes messages from a shared receive queue and hands each one to an AsyncMessageListener until
 * an exit message arrives. exec blocks the calling thread on the queue for the whole run. Whoever
 * fills the queue ends the loop by enqueuing a message whose type is MSG_ASYNC_EXIT. Exceptions
 * from dequeuing or from the listener are logged and the loop goes on to the next message.
 */
using System;
using System.Linq;
using System.Text;
using com.calvidor.safe.tcplink.vo;

namespace com.calvidor.safe.tcplink.api
{
    /// <summary>
    /// Async Message Handler for messages the server sends without a request
    /// </summary>
    class AsyncMsgHandler
    {
        /// <summary>
        /// Fetched once, when the class is first used. Every use below is null-checked, so logging
        /// is skipped if no logger was available at that point.
        /// </summary>
        private static ApiLogger mApiLogger = SafeTcpLinkApi.getApiLogger();

        private InnerMsgQ<MsgBaseVo> mAsyncMsgRecvQ = null;
        private AsyncMessageListener mListener = null;

        /// TCP by SPNetTunnel APIs handle async request in another thread
        /// 
        /// @param recvq     receive queue
        /// @param listener  listener for async messages
        public AsyncMsgHandler(InnerMsgQ<MsgBaseVo> recvq, AsyncMessageListener listener)
        {
            mAsyncMsgRecvQ = recvq;
            mListener = listener;
        }

        public void exec()
        {
		    if (mApiLogger != null)
		    {
			    mApiLogger.logMsg (ApiLogger.LOG_LEVEL_INFO, "AsyncMsgHandler started.");
		    }

            // Clears the queue before looping, so any message enqueued before exec runs is
            // discarded, an exit message included.
            mAsyncMsgRecvQ.cleanup();

            while (true)
            {
                RRMsgVo tmp = null;
                try
                {
                    // A timeout of 0 waits with no limit until an item is there. An item that is
                    // not an RRMsgVo throws InvalidCastException, which the catch below logs
                    // before moving on to the next item.
                    tmp = (RRMsgVo) mAsyncMsgRecvQ.Dequeue(0);
                }
                catch (Exception e)
                {
				    if (mApiLogger != null)
				    {
					    mApiLogger.logMsg (ApiLogger.LOG_LEVEL_WARN, "Exception caught by AsyncMsgHandler: msg=" + e.Message);
				    }
                    continue;
                }

                // The exit check comes before the listener call, so the exit message itself never
                // reaches the listener.
                if (tmp.getMsgType() == (int)TcpLinkConstants.MessageType.MSG_ASYNC_EXIT)
                {
                    break;
                }

                if (mApiLogger != null)
                {
                    StringBuilder sb = new StringBuilder("Async message received: seqno=").Append(tmp.getSeqno());
                    sb.Append("  msg-len=").Append(tmp.getMessage().Length);
                    mApiLogger.logMsg(ApiLogger.LOG_LEVEL_DEBUG, sb.ToString());
                }

                try
                {
                    // A listener exception drops only this message; the loop keeps taking later
                    // ones.
                    mListener.onAsyncMessage(tmp);
                }
                catch (Exception e)
                {
                    if (mApiLogger != null)
                    {
                        StringBuilder sb = new StringBuilder("Exception raised while executing onAsyncMessage()");
                        sb.Append("and message dropped:");
                        sb.Append(" seqno=").Append(tmp.getSeqno());
                        sb.Append("  err=" + e.ToString());
                        mApiLogger.logMsg(ApiLogger.LOG_LEVEL_ERROR, sb.ToString());
                    }
                }
            }
            
            if (mApiLogger != null)
            {
                mApiLogger.logMsg(ApiLogger.LOG_LEVEL_INFO, "AsyncMsgHandler ended.");
		    }
        }

    }
}
