using System;
using System.Collections;
using com.calvidor.safe.tcplink.vo;

namespace com.calvidor.safe.tcplink.api
{

	/// <summary>
	/// Simplistic implementation of a request-response (RR) message queue 
	/// allowing a single requestor to match its sent request with its received 
	/// response based on a message sequence number (seqno).
	/// 
	/// The RRMsgQ class is a queuing mechanism allowing clients to wait for 
	/// a response message on a particular message queue matching the sequence 
	/// number of the request message, blocking the client thread until such a 
	/// response message arrives on the RRMsgQ, or a timeout occurs.
	/// </summary>
	public class RRMsgQ
	{
		/// <summary> name of this message queue </summary>
		private System.String mQueueId = null;

		/// <summary> all pending requestors, indexed by seqno </summary>
		private Hashtable mRequestorMap = new Hashtable();

		/// <summary> all pending response messages, indexed by seqno </summary>
		private Hashtable mRespMsgMap = new Hashtable();

		/// <summary> Construct this message queue of the given name </summary>
		public RRMsgQ(System.String name)
		{
			mQueueId = name;
		}
		
		/// <summary> Return the id of this message queue </summary>
		public System.String getQId()
		{
			return mQueueId;
		}
		
		/// <summary> 
		/// Discard all blocked requestors and associated response messages by inserting a 
		/// CANCEL response message to notify each of them that the request has been cancelled.
		/// </summary>
		public void cleanup()
		{
			/* old responses go first, so that the CANCEL messages put below stay for their requestors */
			lock (mRequestorMap)
			{
				// The monitor of mRequestorMap guards both maps.
				mRespMsgMap.Clear();
			}
			if (mRequestorMap.Count > 0)
			{
				long[] seqnos;
				lock (mRequestorMap)
				{
					// The keys are copied out under the lock because putRRMsg takes the same lock
					// and removes entries. Enumerating Keys while it does so would break the
					// enumerator.
					seqnos = new long[mRequestorMap.Count];

					int c = 0;
					foreach (long seqno in mRequestorMap.Keys) {
						seqnos[c] = seqno;
						c++;
					}
				}

				/* put CANCEL response messages for each of them */
				foreach (long seqno in seqnos) {
					MsgBaseVo cancelmsg = new MsgBaseVo(SafeTcpLinkApi.MSG_TYPE_QUIT, seqno);
					// putRRMsg removes each requestor and pulses it. The waiter in getRRMsg then
					// gets a message of type MSG_TYPE_QUIT.
					putRRMsg(seqno, cancelmsg);
				}
			}
			
			lock (mRequestorMap)
			{
				// This also drops requestors registered after the snapshot above; they receive no
				// CANCEL message.
				mRequestorMap.Clear();
			}
		}

		/// <summary> Associate the requestor thread with a particular sequence number </summary>
		public void  setRequestor(Object req, long seqno)
		{
			lock (mRequestorMap)
			{
				// Hashtable.Add throws ArgumentException if the seqno is already pending. Register
				// before the request is sent: putRRMsg discards a response whose seqno has no
				// requestor.
				mRequestorMap.Add(seqno, req);
			}
		}
		
		/// <summary> 
		/// Retrieve the response message associated with a sequence number.
		/// The timeout parameter specifies for how much time to wait,  
		/// in milliseconds, before a response is returned.  There is always a 
		/// response returned: whether the response message, or a null 
		/// indicating a timeout.
		/// </summary>
		public MsgBaseVo getRRMsg(Object requestor, long seqno, int timeout)
		{
			// A cancelled request returns a message of type MSG_TYPE_QUIT instead of null.
			MsgBaseVo resp = null;
			
			// The requestor's monitor is held from the check until Wait releases it. A putRRMsg
			// arriving in between blocks on that monitor, so its Pulse cannot be lost.
			lock (requestor)
			{
				if (mRespMsgMap.ContainsKey(seqno))
				{
					resp = (MsgBaseVo) mRespMsgMap[seqno];
					lock (mRequestorMap)
					{
						mRespMsgMap.Remove(seqno);
					}
				}
				else
				{
					/* wait for the response message */
					if (timeout == 0)
					{
						// A timeout of 0 waits with no limit.
						System.Threading.Monitor.Wait(requestor);
					}
					else
					{
						System.Threading.Monitor.Wait(requestor, timeout);
					}
					
					// The response is present only if putRRMsg stored it. Otherwise the wait ended
					// by timeout and null is returned.
					if (mRespMsgMap.ContainsKey(seqno))
					{
						resp = (MsgBaseVo) mRespMsgMap[seqno];
						lock (mRequestorMap)
						{
							mRespMsgMap.Remove(seqno);
						}
					}
					else
					{
						if (SafeTcpLinkApi.getApiLogger() != null)
						{
							SafeTcpLinkApi.getApiLogger().logMsg(ApiLogger.LOG_LEVEL_WARN, "waiting for response timed out: seqno=" + seqno + "  timeout=" + timeout + " ms");
						}
					}
				}
				
				/* a response put after the check above has no one left to take it */
				lock (mRequestorMap)
				{
					mRequestorMap.Remove(seqno);
					mRespMsgMap.Remove(seqno);
				}
			}
			return resp;
		}
		
		/// <summary> Insert the response message in the message map, notifying the blocked requestor, if any.   </summary>
		public void  putRRMsg(long seqno, MsgBaseVo msg)
		{
			Object requestor = null;
			lock (mRequestorMap)
			{
				if (mRequestorMap.ContainsKey(seqno))
				{
					// A response is stored only for a pending requestor, and under the same lock
					// that removes the requestor. A waiter that wakes therefore always finds its
					// response.
					mRespMsgMap.Add(seqno, msg);
					requestor = mRequestorMap[seqno];
					mRequestorMap.Remove(seqno);
				}
			}
			if (requestor != null)
			{
				// Pulse needs the requestor's monitor. It is taken only after mRequestorMap is
				// released, while getRRMsg takes the two locks in the opposite order, so the two
				// never deadlock.
				lock (requestor)
				{
					System.Threading.Monitor.Pulse(requestor);
				}
			}
			else
			{
				if (SafeTcpLinkApi.getApiLogger() != null)
				{
					SafeTcpLinkApi.getApiLogger().logMsg(ApiLogger.LOG_LEVEL_WARN, "Unexpected response message received: seqno=" + seqno);
				}
			}
		}
	}
}
