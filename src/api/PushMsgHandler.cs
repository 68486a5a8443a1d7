using System;
using System.Text;
using com.calvidor.safe.tcplink.vo;

namespace com.calvidor.safe.tcplink.api
{
	/// <summary>
	/// A thread managing push messages received from server connections.  
	/// Each such message received by the server connection will be enqueued to the single 
	/// message queue for dispatching to the TCPLinkApi caller via the PushMessageListener
	/// interface.   In this way, the TCPLinkApi caller can handle push messages in a
	/// separate thread, avoiding request-response processing being blocked during the 
	/// handling of push messages; thus fairness is guaranteed between push message and
	/// response messages.
	/// </summary>
	internal class PushMsgHandler
	{
		
		/// <summary> message queue containing received push messages </summary>
        private InnerMsgQ<NofMsgVo> mPushMsgRecvQ = null;
		
		/// <summary> caller-provided listener interface for notifying push messages </summary>
		private PushMessageListener mListener = null;
		
		/// <summary> api logger </summary>
		private static ApiLogger mApiLogger = SafeTcpLinkApi.getApiLogger();
		
		/// <summary> Construct the push message handler thread object   </summary>
		public PushMsgHandler(InnerMsgQ<NofMsgVo> recvq, PushMessageListener listener)
        {
			mPushMsgRecvQ = recvq;
			mListener = listener;
		}
		
		/// <summary> main message reading and dispatching thread </summary>
		internal void  exec()
		{
			// exec blocks the calling thread and returns only after dequeuing a message of type
			// MSG_TYPE_QUIT.
			if (mApiLogger != null)
			{
				mApiLogger.logMsg(ApiLogger.LOG_LEVEL_INFO, "PushMsgHandler started.");
			}
			
			mPushMsgRecvQ.cleanup();
			
			NofMsgVo notif = null;
			
			while (true)
			{
				if (mApiLogger != null)
				{
					mApiLogger.logMsg(ApiLogger.LOG_LEVEL_INFO, "PushMsgHandler waiting for message: qsize=" + mPushMsgRecvQ.getQSize());
				}
				/* wait until notification is enqueued */
				try
				{
					notif = mPushMsgRecvQ.Dequeue(0);
				}
				catch (System.Exception e)
				{
					if (mApiLogger != null)
					{
						mApiLogger.logMsg(ApiLogger.LOG_LEVEL_WARN, "Exception caught by PushMsgHandler: msg=" + e.Message);
					}
					// A failed dequeue is logged and retried rather than ending the loop, so
					// errors never stop this thread.
					continue;
				}

				if (notif == null)
				{
					if (mApiLogger != null)
					{
						mApiLogger.logMsg(ApiLogger.LOG_LEVEL_WARN, "Null push message received!");
					}
					// Null entries are skipped; they never reach the listener.
					continue;
				}
				
				/* terminate when CANCEL_MONITOR is received */
				if (notif.getMsgType() == SafeTcpLinkApi.MSG_TYPE_QUIT)
				{
					// The QUIT message itself is never passed to the listener, and nothing more is
					// dequeued by this call.
					break;
				}
				else
				{
					if (mApiLogger != null)
					{
						StringBuilder sb = (new StringBuilder("Handling push message: topic=")).Append(notif.getTopic());
						sb.Append("  rid=").Append(notif.getRid());
						sb.Append("  seqno=").Append(notif.getSeqno());
						sb.Append("  msg-len=").Append(notif.getMessage().Length);
						mApiLogger.logMsg(ApiLogger.LOG_LEVEL_DEBUG, sb.ToString());
					}
					
					/* notify the registered listener of the arrival of this push message */
					try
					{
						// The listener runs on this thread, so a slow callback delays every push
						// message queued behind it. A thrown exception only drops the current
						// message, and the loop continues.
						mListener.onPushMessage(notif.getSeqno(), notif.getTopic(), notif.getRid(), notif.getMessage());
					}
					catch (System.Exception e)
					{
						if (mApiLogger != null)
						{
							StringBuilder sb = new StringBuilder("Exception raised while executing onPushMessage()and message dropped:");
							sb.Append(" seqno=").Append(notif.getSeqno());
							sb.Append(" topic=").Append(notif.getTopic());
							sb.Append("  rid=").Append(notif.getRid());
							sb.Append("  err=").Append(e.Message);
							mApiLogger.logMsg(ApiLogger.LOG_LEVEL_ERROR, sb.ToString());
						}
					}
				}
			}
			
			if (mApiLogger != null)
			{
				mApiLogger.logMsg(ApiLogger.LOG_LEVEL_INFO, "PushMsgHandler ended.");
			}
		}
	}
}
