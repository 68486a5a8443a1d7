using System;

namespace com.calvidor.safe.tcplink.api
{
	
	/// <summary>
	/// An exception raised when there are messages 
	/// waiting on a non-empty queue being subscribed
	/// </summary>
	internal class DuplicateSubscriptionException : System.Exception
	{
		/// <summary>
		/// The text is passed unchanged to System.Exception as its message.
		/// </summary>
		public DuplicateSubscriptionException(System.String strException)
			: base(strException)
		{
		}
	}
}
