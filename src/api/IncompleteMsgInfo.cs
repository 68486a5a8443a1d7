using System;
using System.Net.Sockets;

namespace com.calvidor.safe.tcplink.api
{
	/// <summary> 
	/// A wrapper containing info about an incomplete message
	/// read by a thread listening on a TCP/IP port. 
	/// This class is part of the SAFE TCP/IP library API.
	/// </summary>
	internal class IncompleteMsgInfo
	{
		
		/// <summary> Message being received  </summary>
		private byte[] mMsgBuf = null;
		
		/// <summary> Number of received bytes from the message </summary>
		private long mCurMsgLen = 0;
		
		/// <summary> 
		/// constructor
		/// </summary>
		/// <param name="total_len">expected length of full message</param>
		/// <param name="msg">received portion of message</param>
		internal IncompleteMsgInfo(long total_len, byte[] msg)
		{
			// The buffer is sized once to the full expected length and never grows.
			mMsgBuf = new byte[(int) total_len];
			appendMsg(msg);
		}

		/* append received message to current incomplete data */
		internal void appendMsg(byte[] msg)
		{
			// Appending more than total_len bytes in all throws ArgumentException. Bytes not yet
			// received stay zero in the array returned by getMsg.
			Array.Copy(msg, 0, mMsgBuf, (int) mCurMsgLen, msg.Length);
			mCurMsgLen += msg.Length;
		}
		
		internal byte[] getMsg()
		{
			return mMsgBuf;
		}
	}
}
