/*
 * Runs a client for one TCP connection to a message server, carrying synchronous requests, queue
 * messages, topic subscriptions and push and async delivery. connect opens the socket, starts a
 * SockSender thread that drains the send queue and a SockReceiver thread that fills the
 * request-response, push and async queues, and then exchanges a connect request. Every blocking
 * call follows the same path: take a number from getSeqno, register the request with setRequestor,
 * enqueue it for the sender, and wait in getRRMsg for the matching reply, whose type is then
 * mapped to a result or a SafeTcpLinkApiException. Push and async messages go to handler threads
 * started by their listener setters, and per-queue QMsgReceiver threads loop on queue receives.
 * cleanup closes the socket and posts quit markers; connect must come before requests, and a push
 * listener must be set before subscribe.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using com.calvidor.safe.tcplink.api.buf;
using com.calvidor.safe.tcplink.vo;

namespace com.calvidor.safe.tcplink.api
{
	/// <summary>
	/// One instance owns at most one live TcpClient; its fields are shared with the sender,
	/// receiver, handler and queue-listener threads it starts.
	/// </summary>
	public class SafeTcpLinkApi
	{
		private const string VERSION_STRING = "SafeTcpLink API for .NET version 1.1.1";

		/// <summary>
		/// Defaults for mHbIntervalSecs and mHbRetryCount; disconnect also waits
		/// ALIVE_CHECK_INTERVAL_SEC * 1000 ms for its reply.
		/// </summary>
		public const int ALIVE_CHECK_INTERVAL_SEC = 10;
		public const int ALIVE_CHECK_COUNT        = 3;
	
		/// <summary>
		/// Holds the key generated during connect until the connect reply arrives, then
		/// EncryptionUtils.AES_KEY_ARY; it is passed into every QSndMsgVo and returned by
		/// getTcpLinkSymKey.
		/// </summary>
		internal byte[] mSymKey = null;
		/// <summary>
		/// setExceptionListener stores the listener here and also hands it to whichever sender and
		/// receiver exist at the time of the call.
		/// </summary>
		private ExceptionListener mExceptionListener = null;
		private string mIp = null;
		private int mPort = -1;
		/// <summary>
		/// Null before the first connect and after cleanup; most methods check for null or
		/// !Connected before queuing a request.
		/// </summary>
		private TcpClient mTcpClient = null;
		private string mLocalAddr = null;
		/// <summary>
		/// -1 leaves the socket send and receive timeouts unset; any other value is in seconds and
		/// is multiplied by 1000 in connect.
		/// </summary>
		private int mSockTimeout = -1;

		/// <summary>
		/// Starts at 1; getSeqno hands out the current value and then increments it, so the first
		/// request gets seqno 1.
		/// </summary>
		private long mMsgSeqno = 1;
		/// <summary>
		/// Guards mMsgSeqno and mOnExceptionToken, which are touched by several threads.
		/// </summary>
		private object mMethodLockObj = new object();
		private SockSender mSockSender = null;
		private SockReceiver mSockReceiver = null;
		/// <summary>
		/// Milliseconds of DateTime.Now ticks, refreshed by updateTimeStamp and compared in
		/// isIdleTimeout.
		/// </summary>
		private long mSockTimeStamp = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
		/// <summary>
		/// The alive-check interval is kept both in seconds, for the getter, and in milliseconds,
		/// for isIdleTimeout; setAliveCheckInterval updates the two together.
		/// </summary>
		private int mHbIntervalSecs = ALIVE_CHECK_INTERVAL_SEC;
		private int mHbIntervalMsecs = ALIVE_CHECK_INTERVAL_SEC * 1000;
		private int mHbRetryCount = ALIVE_CHECK_COUNT;
		/// <summary>
		/// One-shot flag: getOnExceptionToken returns true once and clears it, and connect sets it
		/// again.
		/// </summary>
		private bool mOnExceptionToken = true;

		/// <summary>
		/// Replaced by new instances on each connect, so the sender and receiver threads of one
		/// connection never share these queues with a later connection.
		/// </summary>
		private RRMsgQ mRRMsgRecvQ = new RRMsgQ("RRMsgRecvQ");
		private InnerMsgQ<MsgBaseVo> mRRMsgSendQ = new InnerMsgQ<MsgBaseVo>("RRMsgSendQ");

		private PushMessageListener mPushMsgListener = null;
		/// <summary>
		/// Created once and not replaced by connect; SockReceiver writes to it and the
		/// PushMsgHandler thread reads from it.
		/// </summary>
		private InnerMsgQ<NofMsgVo> mPushMsgQ = new InnerMsgQ<NofMsgVo>("PushMsgQ");
		/// <summary>
		/// Local record of the (rid, topic) pairs the server has acknowledged; used for duplicate
		/// checks before subscribing and for lookup before unsubscribing, and cleanup does not
		/// clear it.
		/// </summary>
		private List<SubscribeInfo> mSubInfoList = new List<SubscribeInfo>();

		/// <summary>
		/// Created lazily by setQMsgListener; maps a queue name to its QMsgReceiver.
		/// </summary>
		private Hashtable mQMsgListenerMap = null;

		/// <summary>
		/// Filled by SockReceiver and drained by the AsyncMsgHandler thread started in
		/// setAsyncMessageListener.
		/// </summary>
		private InnerMsgQ<MsgBaseVo> mAsyncMsgQ = new InnerMsgQ<MsgBaseVo>("AsyncMsgQ");
		private AsyncMessageListener mAsyncMsgListener = null;

		internal const int MAX_PACKET_SIZE = 32511;
		internal const string TCPLINK_STATIC_SYM_KEY = "STATIC_SYM_KEY_PLACEHOLDER";

	    /// <summary>
	    /// The first byte of a bulk subscribe or unsubscribe payload, which tells the server how
	    /// the strings that follow are laid out.
	    /// </summary>
	    private const int TYPE_MULTIPLE_RIDS_SUBSCRIPTION = 1;
	    private const int TYPE_MULTIPLE_RIDS_UNSUBSCRIPTION = 2;
	    private const int TYPE_MULTIPLE_TOPICS_SUBSCRIPTION = 3;
	    private const int TYPE_MULTIPLE_TOPICS_UNSUBSCRIPTION = 4;
	    private const int TYPE_MULTIPLE_TOPICS_AND_RIDS_SUBSCRIPTION = 5;
	    private const int TYPE_MULTIPLE_TOPICS_AND_RIDS_UNSUBSCRIPTION = 6;
	    /// <summary>
	    /// The saclet id that every bulk subscribe and unsubscribe payload is sent to through
	    /// sendSyncRequest.
	    /// </summary>
	    private const string NOF_DELEGATE_SACLET_ID = "NofDelegateSaclet";

		/// <summary>
		/// Message type codes carried in each request and matched against getMsgType() on replies;
		/// ACK, NACK and QUIT are the ones most reply checks branch on.
		/// </summary>
		internal const int MSG_TYPE_CONNECT = 1;
		internal const int MSG_TYPE_SUBSCRIBE = 2;
		internal const int MSG_TYPE_UNSUBSCRIBE = 3;
		internal const int MSG_TYPE_DISCONNECT = 4;
		internal const int MSG_TYPE_ALIVE_CHECK = 5;
		internal const int MSG_TYPE_ACK = 6;
		internal const int MSG_TYPE_NACK = 7;
		internal const int MSG_TYPE_NOTIFY = 8;
		internal const int MSG_TYPE_SYNC_REQUEST = 9;
		internal const int MSG_TYPE_SYNC_RESPONSE = 10;
		internal const int MSG_TYPE_REGISTER_NODE_ID = 11;
		internal const int MSG_TYPE_ASYNC_MSG = 12;
		internal const int MSG_TYPE_SYNC_REQUEST_FORWARD = 13;
		internal const int MSG_TYPE_RE_REGISTER_NODE_ID = 14;
		internal const int MSG_TYPE_QUERY_NODE_INFO = 15;
		internal const int MSG_TYPE_QUERY_NODE_INFO_ACK = 16;
		internal const int MSG_TYPE_RECONNECT = 22;
		internal const int MSG_TYPE_QUIT = 61;
		internal const int MSG_TYPE_NACK_EXT = 23;

		/// <summary>
		/// Field widths in bytes. For example, the connect body is MSG_USER_ID_LEN_LEN + id +
		/// MSG_USER_PASSWORD_LEN_LEN + password + MSG_SYMKEY_LEN, so id "abc" and password "pw"
		/// give 2+3+2+2+16 = 25 bytes.
		/// </summary>
		internal const int MSG_HEADER_LEN = 2;
		internal const int MSG_LEN_LEN = 2;
		internal const int MSG_TYPE_LEN = 1;
		internal const int MSG_SEQNO_LEN = 4;
		internal const int MSG_REASON_CODE_LEN = 2;
		internal const int MSG_REASON_CODE_EXT_LEN = 4;
		internal const int MSG_ENCRYPT_FLAG_LEN = 1;
		internal const int MSG_COMPRESSION_FLAG_LEN = 1;
		internal const int MSG_EOM_LEN = 1;
		internal const int MSG_TRAILER_LEN = 2;
		internal const byte MSG_HEADER_BYTE = 0xEF;
		internal const byte MSG_TRAILER_BYTE = 0xFE;
		internal const int MSG_USER_ID_LEN_LEN = 2;
		internal const int MSG_USER_PASSWORD_LEN_LEN = 2;
		internal const int MSG_SACLET_ID_LEN = 2;
		internal const int MSG_RR_MSG_LEN_LEN = 4;
		internal const int MSG_SYMKEY_LEN = 16;
		internal const int MSG_BASE_LEN = 11;
		internal const int MSG_ACK_LEN = 11;
		internal const int MSG_SYNC_REQ_BASE_LEN = 20;
		internal const int MSG_SYNC_RESP_BASE_LEN = 18;

		internal const int MSG_QMSG_PRIORITY_LEN = 1;
		internal const int MSG_QMSG_TTL_LEN = 2;
		internal const int MSG_QMSG_TIMEOUT_LEN = 2;
		internal const int MSG_QNAME_LEN_LEN = 2;
		internal const int MSG_QMSG_LEN_LEN = 4;
		internal const int MSG_QMSG_ID_LEN = 8;
		internal const int MSG_QMSG_ACKMODE_LEN = 1;

		/// <summary>
		/// Acknowledge modes; the receive methods reject any other value. With CLIENT_ACKNOWLEDGE,
		/// received messages are committed through acknowledge.
		/// </summary>
		public const int AUTO_ACKNOWLEDGE = 1;
		public const int CLIENT_ACKNOWLEDGE = 2;
		/// <summary>
		/// sendQMsg accepts priorities 0 through MAX_PRIORITY inclusive, so 0 to 9.
		/// </summary>
		internal const int MAX_PRIORITY = 9;
		public const int DEFAULT_PRIORITY = 4;

		/// <summary>
		/// Queue message type codes; the receive methods pick a request type from these according
		/// to selector, wait mode and acknowledge mode.
		/// </summary>
		internal const int MSG_TYPE_QSND_MSG = 31;
		internal const int MSG_TYPE_QRCV_MSG = 32;
		internal const int MSG_TYPE_QMSG = 33;
		internal const int MSG_TYPE_QMSG_ACK = 34;
		internal const int MSG_TYPE_QMSG_COMMIT = 35;
		internal const int MSG_TYPE_QRCV_MSG_NOWAIT = 37;
		internal const int MSG_TYPE_QMSG_NOT_AVAILABLE = 38;
		internal const int MSG_TYPE_QMSG_RESET_LISTENER_REQ = 39;
		internal const int MSG_TYPE_QMSG_LISTENER_RESET = 40;
		internal const int MSG_TYPE_QRCV_MSG_PIGGYBACK = 41;
		internal const int MSG_QMSG_REDELIVERY_FLAG_LEN = 1;
		internal const int MSG_TYPE_QSND_PROPERTY_MSG = 42;
		internal const int MSG_QMSG_PROPERTY_LEN_LEN = 2;
		internal const int MSG_TYPE_QRCV_SELECTOR_MSG = 43;
		internal const int MSG_QMSG_SELECTOR_LEN_LEN = 2;
		internal const int MSG_TYPE_QMSG_PROPERTY = 44;
		internal const int MSG_TYPE_QRCV_SELECTOR_MSG_NOWAIT = 45;
		internal const int MSG_TYPE_QRCV_SELECTOR_MSG_PIGGYBACK = 46;
		internal const int MSG_TYPE_QRCV_SELECTOR_MSG_NOWAIT_LISTENER = 47;
		internal const int MSG_QSND_MSG_BASE_LEN = 24;
		internal const int MSG_QMSG_BASE_LEN = 31;

		/// <summary>
		/// Field widths for subscribe and push messages.
		/// </summary>
		internal const int MSG_NOF_MSG_LEN_LEN = 4;
		internal const int MSG_RID_LEN_LEN = 2;
		internal const int MSG_TOPIC_LEN_LEN = 2;
		internal const int MSG_SUBSCRIBE_BASE_LEN = 15;
		internal const int MSG_PUSH_BASE_LEN = 18;

		public static string getVersion()
		{
			return VERSION_STRING;
		}

		/// <summary>
		/// Only stores the endpoint and sets up logging from command-line arguments; no socket is
		/// opened until connect.
		/// </summary>
		public SafeTcpLinkApi(string ip, int port)
		{
			mIp = ip;
			mPort = port;

			// First pass: the first argument of the form -DApiLogLevel=... sets the level index,
			// which stays 0 when no such argument exists.
			string[] args = System.Environment.GetCommandLineArgs();
			string val = null;
			int level = 0;
			for(int i=0; i<args.Length; i++)
			{
				val = parseSystemProperty(args[i], "ApiLogLevel");
				if(val != null)
				{
					level = ApiLogger.getLogLevel(val);
					break;
				}
			}
			// Second pass: the first argument that matches LogSafeTcpLinkApi, or
			// TraceSafeTcpLinkApi with value y, creates the logger and ends the constructor.
			// Because mApiLogger is static, a later constructor that finds such an argument
			// replaces the logger for every instance.
			for (int i = 0; i < args.Length; i++)
			{
				// Every argument examined is printed to the console until a logging argument
				// matches.
				System.Console.WriteLine("var=" + args[i]);
				val = parseSystemProperty(args[i], "LogSafeTcpLinkApi");
				if(val != null)
				{
					// level indexes LOG_LEVEL_DESC, so an unknown level name must still map to a
					// valid index in ApiLogger.getLogLevel.
					System.Console.WriteLine("Logging set: LogSafeTcpLinkApi="+val+"  level="+ApiLogger.LOG_LEVEL_DESC[level]);
					mApiLogger = new ApiLogger();
					mApiLogger.init(val, level);
					mApiLogger.logMsg(ApiLogger.LOG, "Logging set: LogSafeTcpLinkApi="+val+"  level="+ApiLogger.LOG_LEVEL_DESC[level]);
					return;
				}
				val = parseSystemProperty(args[i], "TraceSafeTcpLinkApi");
				if(val != null)
				{
					// Any value other than y (case-insensitive) is ignored, and the scan moves on
					// to the next argument.
					if(val.Equals("y", StringComparison.InvariantCultureIgnoreCase))
					{
						mApiLogger = new ApiLogger();
						// The trace variant passes null as the first init argument, where the log
						// variant passes the argument value.
						mApiLogger.init(null, level);
						mApiLogger.logMsg(ApiLogger.LOG, "Tracing set: LogSafeTcpLinkApi="+val+"  level="+ApiLogger.LOG_LEVEL_DESC[level]);
						return;
					}
				}
				
			}
		}

		internal void updateTimeStamp()
		{
			mSockTimeStamp = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
		}
		/// <summary>
		/// Returns true once at least mHbIntervalMsecs have passed since the last updateTimeStamp.
		/// With a 10 s interval, a stamp at 1000 ms and now at 11000 ms, the difference 10000 is
		/// not below 10000, so the result is true.
		/// </summary>
		internal bool isIdleTimeout()
		{
			long t = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;

			if((t - mSockTimeStamp) < mHbIntervalMsecs)
				return false;
			else
				return true;
		}
		/// <summary>
		/// Not validated; with 0 or a negative value, isIdleTimeout returns true whenever the clock
		/// has not gone backwards.
		/// </summary>
		public void setAliveCheckInterval(int secs)
		{
			mHbIntervalSecs = secs;
			mHbIntervalMsecs = secs*1000;
		}
		public int getAliveChekcInterval()
		{
			return mHbIntervalSecs;
		}
		/// <summary>
		/// Only stored here; no method in this class reads it.
		/// </summary>
		public void setAliveCheckCount(int count)
		{
			mHbRetryCount = count;
		}
		public int getAliveCheckCount()
		{
			return mHbRetryCount;
		}

		/// <summary>
		/// Reports TcpClient.Connected, which reflects the socket state as of the last I/O
		/// operation rather than a live probe.
		/// </summary>
		public bool isConnected()
		{
			bool connected = false;
			if(mTcpClient != null)
			{
				if(mTcpClient.Connected)
				{
					connected = true;
				}
			}
			return connected;
		}
		/// <summary>
		/// Opens the socket, starts the sender and receiver threads, then sends a connect request
		/// holding the id, password and a new key, and blocks for the reply. timeout is in seconds;
		/// 0 or less means no connect timeout (-1) and is also passed as 0 ms to getRRMsg.
		/// </summary>
		public void connect(string id, string passwd, int timeout)
		{
			// Reconnecting with the same instance is allowed only after the previous TcpClient
			// stopped reporting Connected.
			if(mTcpClient != null)
			{
				if(mTcpClient.Connected)
				{
					throw new SafeTcpLinkApiException("application already connected", SafeTcpLinkApiException.SAFEAPI_ALREADY_CONNECTED);
				}
			}
			// Re-arms the one-shot exception token for the new connection.
			mOnExceptionToken = true;

			try
			{
				if(timeout > 0)
				{
					mTcpClient = TimeOutSocket.Connect(mIp, mPort, timeout*1000);
				}
				else
				{
					mTcpClient = TimeOutSocket.Connect(mIp, mPort, -1);
				}
			}
			catch(Exception ex)
			{
				if(mApiLogger != null)
				{
					mApiLogger.logMsg(ApiLogger.FATAL, "Connect failed: ip="+mIp+"  port="+mPort+"  msg="+ex.Message);
				}
				// The connect failure is logged and rethrown to the caller; no threads have been
				// started at this point.
				throw ex;
			}
			// Saved as "ip:port" for getLocalAddress.
			IPEndPoint clientEP = (IPEndPoint)mTcpClient.Client.LocalEndPoint;
			mLocalAddr = clientEP.Address.ToString() + ":" + clientEP.Port.ToString();
			// Disables Nagle's algorithm so that small request frames are sent without delay.
			mTcpClient.NoDelay = true;
			if(mSockTimeout != -1)
			{
				if(mApiLogger != null)
				{
					mApiLogger.logMsg(ApiLogger.LOG, "Setting socket timeout: timeout="+mSockTimeout+"secs");
				}
				mTcpClient.SendTimeout = mSockTimeout*1000;
				mTcpClient.ReceiveTimeout = mSockTimeout*1000;
			}

			// New queues for this connection, created before the threads so that both threads get
			// the same pair.
			mRRMsgSendQ = new InnerMsgQ<MsgBaseVo>("RRMsgSendQ");
			mRRMsgRecvQ = new RRMsgQ("RRMsgRecvQ");
			// The sender and receiver are given both queues and the same network stream; the
			// receiver also gets the push and async queues.
			mSockSender = new SockSender(this, mRRMsgSendQ, mRRMsgRecvQ, mTcpClient.GetStream());
			Thread sockSenderThread = new Thread(new ThreadStart(mSockSender.exec));
			sockSenderThread.Start();

			mSockReceiver = new SockReceiver(this, mRRMsgRecvQ, mPushMsgQ, mAsyncMsgQ, mTcpClient.GetStream());
			Thread sockReceiverThread = new Thread(new ThreadStart(mSockReceiver.exec));
			sockReceiverThread.Start();

			// Body layout: 2-byte id length, id bytes, 2-byte password length, password bytes, key
			// bytes. Encoding.ASCII turns non-ASCII characters into '?'.
			byte[] idAry = System.Text.Encoding.ASCII.GetBytes(id);
			byte[] pwAry = System.Text.Encoding.ASCII.GetBytes(passwd);
			byte[] buf = new byte[MSG_USER_ID_LEN_LEN + idAry.Length + MSG_USER_PASSWORD_LEN_LEN + pwAry.Length + MSG_SYMKEY_LEN];
			// Fills the buffer with spaces first, so any byte not overwritten below is a space.
			for (int i=0; i<buf.Length; i++)
			{
				buf[i] = (byte)' ';
			}
			Buffer.BlockCopy(SafeTcpLinkUtils.convertIntTo2Byte(idAry.Length), 0, buf, 0, MSG_USER_ID_LEN_LEN);
			Buffer.BlockCopy(idAry, 0, buf, MSG_USER_ID_LEN_LEN, idAry.Length);
			Buffer.BlockCopy(SafeTcpLinkUtils.convertIntTo2Byte(pwAry.Length), 0, buf, MSG_USER_ID_LEN_LEN+idAry.Length, MSG_USER_PASSWORD_LEN_LEN);
			Buffer.BlockCopy(pwAry, 0, buf, MSG_USER_ID_LEN_LEN+idAry.Length+MSG_USER_PASSWORD_LEN_LEN, pwAry.Length);

			mSymKey = EncryptionUtils.generateKey();
			Buffer.BlockCopy(mSymKey, 0, buf, MSG_USER_ID_LEN_LEN+idAry.Length+MSG_USER_PASSWORD_LEN_LEN+pwAry.Length, mSymKey.Length);
			// The whole body, including the new key, is encrypted with
			// EncryptionUtils.AES_KEY_ARY, not with the new key.
			buf = EncryptionUtils.encrypt(EncryptionUtils.AES_KEY_ARY, buf);

			long seqno = getSeqno();
			ConnReqMsgVo msgVo = new ConnReqMsgVo(MSG_TYPE_CONNECT, seqno, buf);
			// The request is registered before it is queued, so a reply that arrives at once can
			// already be matched to it.
			mRRMsgRecvQ.setRequestor(msgVo, seqno);
			mRRMsgSendQ.Enqueue(msgVo);

			if(mApiLogger != null)
			{
				mApiLogger.logMsg(ApiLogger.LOG, "Connect request sent: ip="+mIp+"  port="+mPort+"  seqno="+seqno+"  id="+id+"  timeout="+timeout);
			}
			// The connection is checked both before and after the wait, because the receiver may
			// lose the socket while this thread blocks.
			if(!mTcpClient.Connected)
			{
				throw new SafeTcpLinkApiException("connect to server failed.", SafeTcpLinkApiException.SAFEAPI_NOT_CONNECTED);
			}
			MsgBaseVo resp = mRRMsgRecvQ.getRRMsg(msgVo, seqno, timeout*1000);
			if(!mTcpClient.Connected)
			{
				throw new SafeTcpLinkApiException("connect to server failed.", SafeTcpLinkApiException.SAFEAPI_NOT_CONNECTED);
			}
			// A null reply means nothing matched within the timeout; cleanup closes the half-open
			// connection before the timeout is reported.
			if(resp == null)
			{
				cleanup();
				throw new SafeTcpLinkApiException("connect to server timed out.", SafeTcpLinkApiException.SAFEAPI_TIMEOUT);
			}
			// A QUIT reply means the connection was torn down while this call was waiting.
			if(resp.getMsgType() == MSG_TYPE_QUIT)
			{
				throw new SafeTcpLinkApiException("Connection reset.", SafeTcpLinkApiException.SAFEAPI_CONN_RESET);
			}
			if(resp.getMsgType() == MSG_TYPE_NACK)
			{
				int reason = ((NakRespMsgVo)resp).getReasonCode();
				if(mApiLogger != null)
				{
					mApiLogger.logMsg(ApiLogger.LOG, "Connect nack received: seqno="+resp.getSeqno()+"  reason-code="+reason);
				}
				cleanup();
				throw new SafeTcpLinkApiException("connect to server failed: reason-code="+reason, reason);
			}
			// After a successful connect, the key used for later queue sends is AES_KEY_ARY; the
			// generated key was only sent inside the connect body.
			mSymKey = EncryptionUtils.AES_KEY_ARY;
			if(mApiLogger != null)
			{
				mApiLogger.logMsg(ApiLogger.LOG, "Connect succeeded: ip="+mIp+"  port="+mPort);
			}
		}
		/// <summary>
		/// Does nothing when never connected. Otherwise it waits a fixed ALIVE_CHECK_INTERVAL_SEC
		/// seconds for the reply and calls cleanup after a NACK or after success; on timeout or a
		/// lost connection it throws without calling cleanup.
		/// </summary>
		public void disconnect()
		{
			if(mTcpClient == null)
			{
				return;
			}
			long seqno = getSeqno();
			MsgBaseVo msgVo = new MsgBaseVo(MSG_TYPE_DISCONNECT, seqno);
			mRRMsgRecvQ.setRequestor(msgVo, seqno);
			mRRMsgSendQ.Enqueue(msgVo);	
			if(mApiLogger != null)
			{
				mApiLogger.logMsg(ApiLogger.LOG, "Disconnect request sent: seqno="+seqno);
			}
	
			MsgBaseVo resp = mRRMsgRecvQ.getRRMsg(msgVo, seqno, ALIVE_CHECK_INTERVAL_SEC * 1000);
			if(!mTcpClient.Connected)
			{
				throw new SafeTcpLinkApiException("Disconnect to server failed.", SafeTcpLinkApiException.SAFEAPI_NOT_CONNECTED);
			}
			if(resp == null)
			{
				throw new SafeTcpLinkApiException("disconnect to server timed out.", SafeTcpLinkApiException.SAFEAPI_TIMEOUT);
			}
			if(resp.getMsgType() == MSG_TYPE_NACK)
			{
				int reason = ((NakRespMsgVo)resp).getReasonCode();
				if(mApiLogger != null)
				{
					mApiLogger.logMsg(ApiLogger.LOG, "Disconnect nack received: seqno="+resp.getSeqno()+"  reason-code="+reason);
				}
				cleanup();
				throw new SafeTcpLinkApiException("Disconnect to server failed: reason-code="+reason, reason);
			}
			if(mApiLogger != null)
			{
				mApiLogger.logMsg(ApiLogger.LOG, "Disconnect succeeded: ip="+mIp+"  port="+mPort);
			}
			cleanup();
		}

		/// <summary>
		/// Sends msg to the given saclet and waits up to timeout seconds. msg must not be null,
		/// since its Length is read. The result is the reply payload, or null when the server
		/// answers with a plain ACK.
		/// </summary>
		public byte[] sendSyncRequest(String saclet_id, bool compression, bool encryption, byte[] msg, int timeout)
		{
			if(mTcpClient == null || !mTcpClient.Connected)
			{
				throw new SafeTcpLinkApiException("client not connected.", SafeTcpLinkApiException.SAFEAPI_NOT_CONNECTED);
			}
			long seqno = getSeqno();
			// The length argument is msg.Length, so the whole array is sent.
			RRMsgVo reqMsg = new RRMsgVo(MSG_TYPE_SYNC_REQUEST, seqno, saclet_id, compression, encryption, true, msg.Length, msg);
			mRRMsgRecvQ.setRequestor(reqMsg, seqno);
			mRRMsgSendQ.Enqueue(reqMsg);

			if(mApiLogger != null)
			{
				mApiLogger.logMsg(ApiLogger.LOG, "Sync request sent: saclet-id="+saclet_id+"  seqno="+seqno+"  compresssion="+compression+"  encryption="+encryption+"  len="+msg.Length);
			}

			MsgBaseVo resp = mRRMsgRecvQ.getRRMsg(reqMsg, seqno, timeout*1000);
			if(mTcpClient == null || !mTcpClient.Connected)
			{
				throw new SafeTcpLinkApiException("Send sync request failed because client is not connected: seqno="+seqno, SafeTcpLinkApiException.SAFEAPI_NOT_CONNECTED);
			}
			if(resp == null)
			{
				throw new SafeTcpLinkApiException("Send sync request timed out: seqno="+seqno, SafeTcpLinkApiException.SAFEAPI_TIMEOUT);
			}

			// Any NACK here drops the whole connection through cleanup, including NACKs from the
			// bulk subscribe methods that call this one.
			if(resp.getMsgType() == MSG_TYPE_NACK)
			{
				int reason = ((NakRespMsgVo)resp).getReasonCode();
				if(mApiLogger != null)
				{
					mApiLogger.logMsg(ApiLogger.WARN, "Negative response for sync request: seqno="+seqno+"  reason-code="+reason);
				}
				cleanup();
				throw new SafeTcpLinkApiException("Negative response for sync request: reason-code="+reason, reason);
			}
			else if(resp.getMsgType() == MSG_TYPE_QUIT)
			{
				throw new SafeTcpLinkApiException("Connection reset.", SafeTcpLinkApiException.SAFEAPI_CONN_RESET);
			}
			else if(resp.getMsgType() == MSG_TYPE_ACK)
			{
				if(mApiLogger != null)
				{
					mApiLogger.logMsg(ApiLogger.LOG, "Receive null sync response: saclet="+saclet_id+"  seqno="+seqno);
				}
				return null;
			}
			else
			{
				// Every other reply type is treated as an RRMsgVo carrying the response payload.
				if(mApiLogger != null)
				{
					mApiLogger.logMsg(ApiLogger.LOG, "Sync response received: seqno="+seqno+"  resp-len="+((RRMsgVo)resp).getMsgTotalLen());
				}
				return ((RRMsgVo)resp).getMessage();
			}
		}

		/// <summary>
		/// Sends a queue message and returns the server-assigned id, which is also written back
		/// into qmsg. Priority is validated before the connection is checked, and the wait passes 0
		/// as the timeout.
		/// </summary>
		public long sendQMsg(QMsg qmsg)
		{
			long qMsgId = 0;
			int i = qmsg.getPriority();
			if((0 > i)||(i > MAX_PRIORITY))
			{
				throw new SafeTcpLinkApiException("Invalid priority (priority must be 0~9", SafeTcpLinkApiException.SAFEAPI_INVALID_PRIORITY);
			}
			if(mTcpClient == null || !mTcpClient.Connected)
			{
				throw new SafeTcpLinkApiException("Client not connected.", SafeTcpLinkApiException.SAFEAPI_NOT_CONNECTED);
			}
			long seqno = getSeqno();

			byte[] msgBytes = qmsg.getMsg();
			// The message is built with the current mSymKey and the flags taken from qmsg.
			QSndMsgVo qMsg = new QSndMsgVo(mSymKey, seqno, qmsg.getQName(), qmsg.getMsgProperty(), i, qmsg.getTtl(), qmsg.getRedeliveryFlag(), qmsg.getCompressionFlag(), qmsg.getEncryptionFlag(), false, msgBytes.Length, msgBytes);
			mRRMsgRecvQ.setRequestor(qMsg, seqno);
			mRRMsgSendQ.Enqueue(qMsg);

			if(mApiLogger != null)
			{
				System.Text.StringBuilder tmp = new System.Text.StringBuilder("Queue message sent: qname=").Append(qmsg.getQName());
				tmp.Append("  seqno=").Append(seqno);
				tmp.Append("  property=").Append(qmsg.getMsgProperty());
				tmp.Append("  ttl=").Append(qmsg.getTtl());
				tmp.Append("  priority=").Append(qmsg.getPriority());
				tmp.Append("  redelivered=").Append(qmsg.getRedeliveryFlag());
				tmp.Append("  compresssion=").Append(qmsg.getCompressionFlag());
				tmp.Append("  encryption=").Append(qmsg.getEncryptionFlag());
				tmp.Append("  len=").Append(msgBytes.Length);
				mApiLogger.logMsg(ApiLogger.LOG, tmp.ToString());
			}

			if(mTcpClient == null || !mTcpClient.Connected)
			{
				throw new SafeTcpLinkApiException("Send queue message failed.", SafeTcpLinkApiException.SAFEAPI_NOT_CONNECTED);
			}

			MsgBaseVo resp = mRRMsgRecvQ.getRRMsg(qMsg, seqno, 0);
			if(resp == null)
			{
				throw new SafeTcpLinkApiException("Send queue message timed out: queue="+qmsg.getQName()+"  seqno="+seqno, SafeTcpLinkApiException.SAFEAPI_TIMEOUT);
			}
			// A NACK drops the connection through cleanup; a reply type not handled below raises
			// an exception that carries no reason code.
			if(resp.getMsgType() == MSG_TYPE_NACK)
			{
				int reason = ((NakRespMsgVo)resp).getReasonCode();
				System.Text.StringBuilder tmp = new System.Text.StringBuilder("NACK reponse for sending queue message: seqno=").Append(resp.getSeqno());
				tmp.Append("  reason-code=").Append(reason);
				if(mApiLogger != null)
				{
					mApiLogger.logMsg(ApiLogger.WARN, tmp.ToString());
				}
				cleanup();
				throw new SafeTcpLinkApiException(tmp.ToString(), reason);
			}
			else if(resp.getMsgType() == MSG_TYPE_QMSG_ACK)
			{
				qMsgId = ((QMsgAckVo)resp).getQMsgId();
				if(mApiLogger != null)
				{
					System.Text.StringBuilder tmp = new System.Text.StringBuilder("Received queue message ack: qname=").Append(qmsg.getQName());
					tmp.Append("  seqno=").Append(seqno);
					mApiLogger.logMsg(ApiLogger.LOG, tmp.ToString());
				}
				qmsg.setQMsgId(qMsgId);
			}
			else if(resp.getMsgType() == MSG_TYPE_QUIT)
			{
				throw new SafeTcpLinkApiException("Connection reset.", SafeTcpLinkApiException.SAFEAPI_CONN_RESET);
			}
			else
			{
				throw new SafeTcpLinkApiException("Unknown queue message response: type="+resp.getMsgType());
			}
			return qMsgId;
		}

		/// <summary>
		/// Convenience overloads: the selector defaults to null and the mode to AUTO_ACKNOWLEDGE.
		/// </summary>
		public QMsg receiveQMsg(String qname, int timeout)
		{
			return receiveQMsg(qname, null, timeout, AUTO_ACKNOWLEDGE);
		}
		public QMsg receiveQMsg(String qname, String selector, int timeout)
		{
			return receiveQMsg(qname, selector, timeout, AUTO_ACKNOWLEDGE);
		}
		public QMsg receiveQMsg(String qname, int timeout, int mode)
		{
			return receiveQMsg(qname, null, timeout, mode);
		}
		/// <summary>
		/// timeout travels inside the request to the server, while the local wait in getRRMsg
		/// passes 0. A NACK with ERR_RECV_QMSG_TIMEOUT returns null (no message); ERR_INVALID_QNAME
		/// throws but keeps the connection; any other NACK calls cleanup.
		/// </summary>
		public QMsg receiveQMsg(String qname, String selector, int timeout, int mode)
		{
			QMsg recvMsg = null;
			if((mode != AUTO_ACKNOWLEDGE)&&( mode != CLIENT_ACKNOWLEDGE))
			{
				throw new SafeTcpLinkApiException("Invalid acknowledge mode. It must be AUTO_ACKNOWLEDGE or CLIENT_ACKNOWLEDGE: mode="+mode);
			}
			if(mTcpClient == null || !mTcpClient.Connected)
			{
				throw new SafeTcpLinkApiException("Client not connected.", SafeTcpLinkApiException.SAFEAPI_NOT_CONNECTED);
			}

			long seqno = getSeqno();
			QRcvMsgVo reqMsg = null;
			// A null selector picks the plain receive type; otherwise the selector is carried in a
			// selector request.
			if(selector == null)
			{
				reqMsg = new QRcvMsgVo(MSG_TYPE_QRCV_MSG, seqno, qname, mode, timeout);
			}
			else
			{
				reqMsg = new QRcvMsgVo(MSG_TYPE_QRCV_SELECTOR_MSG, seqno, qname, selector, mode, timeout);
			}
			mRRMsgRecvQ.setRequestor(reqMsg, seqno);
			mRRMsgSendQ.Enqueue(reqMsg);

			if(mApiLogger != null)
			{
				System.Text.StringBuilder tmp = new System.Text.StringBuilder("Receive queue message request sent: qname=").Append(qname);
				tmp.Append("  seqno=").Append(seqno);
				tmp.Append("  selector=").Append(reqMsg.getMsgSelector());
				tmp.Append("  timeout=").Append(timeout);
				mApiLogger.logMsg(ApiLogger.LOG, tmp.ToString());
			}

			if(mTcpClient == null || !mTcpClient.Connected)
			{
				throw new SafeTcpLinkApiException("Request for queue message failed because client disconnected.", SafeTcpLinkApiException.SAFEAPI_NOT_CONNECTED);
			}
			MsgBaseVo resp = mRRMsgRecvQ.getRRMsg(reqMsg, seqno, 0);
			if(resp == null)
			{
				throw new SafeTcpLinkApiException("Receive queue message timed out: queue="+qname + "  seqno=" + seqno, SafeTcpLinkApiException.SAFEAPI_TIMEOUT);
			}
			
			if(resp.getMsgType() == MSG_TYPE_NACK)
			{
				int reason = ((NakRespMsgVo)resp).getReasonCode();
				if(reason == SafeTcpLinkApiException.ERR_RECV_QMSG_TIMEOUT)
				{  /* no message available */
					return null;
				}
				System.Text.StringBuilder tmp = new System.Text.StringBuilder("NACK reponse for receiving queue message: seqno=");
				tmp.Append(resp.getSeqno()).Append("  reason-code=").Append(reason);

				if(mApiLogger != null)
				{
					mApiLogger.logMsg(ApiLogger.WARN, tmp.ToString());
				}

				if(reason == SafeTcpLinkApiException.ERR_INVALID_QNAME)
				{
					throw new SafeTcpLinkApiException("Queue not defined in server: qname=" + qname + "  reason-code="+reason, reason);
				}
				cleanup();
				throw new SafeTcpLinkApiException(tmp.ToString(), reason);
			}
			else if(resp.getMsgType() == MSG_TYPE_QUIT)
			{
				throw new SafeTcpLinkApiException("Connection reset.", SafeTcpLinkApiException.SAFEAPI_CONN_RESET);
			}
			else if(resp.getMsgType() == MSG_TYPE_QMSG)
			{
				QMsgVo q = (QMsgVo)resp;
				recvMsg = new QMsg(qname, q.getPriority(), q.getTtl(), q.getAcknowledgeMode(), q.getRedeliveryFlag(), q.getCompressionFlag(), q.getEncryptionFlag(), q.getMsg());
				recvMsg.setQMsgId(q.getQMsgId());

				if(mApiLogger != null)
				{
					System.Text.StringBuilder tmp = new System.Text.StringBuilder("Queue message received: qname=").Append(qname);
					tmp.Append("  seqno=").Append(q.getSeqno());
					tmp.Append("  property=").Append(q.getMsgProperty());
					tmp.Append("  msg-id=").Append(q.getQMsgId());
					tmp.Append("  compresssion=").Append(q.getCompressionFlag());
					tmp.Append("  encryption=").Append(q.getEncryptionFlag());
					tmp.Append("  mode=").Append(q.getAcknowledgeMode());
					tmp.Append("  priority=").Append(q.getPriority());
					tmp.Append("  ttl=").Append(q.getTtl());
					tmp.Append("  redelivered=").Append(q.getRedeliveryFlag());
					tmp.Append("  len=").Append(q.getMsgTotalLen());

					mApiLogger.logMsg(ApiLogger.LOG, tmp.ToString());
				}
			}
			else
			{
				throw new SafeTcpLinkApiException("Invalid response queue message type: type="+resp.getMsgType());
			}
			return recvMsg;
		}

		/// <summary>
		/// Calling it again after mTcpClient is null does nothing. Exceptions from terminating the
		/// receiver or closing the socket are swallowed. Quit markers are then posted on the push
		/// queue and the send queue, and mPushMsgListener is cleared so a new listener can be set;
		/// the async listener is left as is.
		/// </summary>
		internal void cleanup()
		{
			if(mTcpClient == null)
			{
				return;
			}

			if(mTcpClient.Connected)
			{
				try
				{
					mSockReceiver.terminated();
					mTcpClient.Close();
				}
				catch(Exception)
				{
				}
			}

			// A QUIT push marker with seqno 0, the same kind of marker
			// setPushMessageListener(null) posts.
			NofMsgVo pMsgVo = new NofMsgVo(MSG_TYPE_QUIT, 0, null, null, 0, 0, 0, 0, null);
			mPushMsgQ.Enqueue(pMsgVo);
			mPushMsgListener = null;

			MsgBaseVo msgVo = new MsgBaseVo(MSG_TYPE_QUIT, 0);
			mRRMsgSendQ.Enqueue(msgVo);
			mTcpClient = null;
		}

		public void setExceptionListener(ExceptionListener listener)
		{
			mExceptionListener = listener;
			if(mSockReceiver != null)
			{
				mSockReceiver.setExceptionListener(listener);
			}
			if(mSockSender != null)
			{
				mSockSender.setExceptionListener(listener);
			}
		}
		public ExceptionListener getExceptionListener()
		{
			return mExceptionListener;
		}

		/// <summary>
		/// Test-and-clear under the lock: after a connect, exactly one caller gets true and every
		/// later caller gets false until the next connect.
		/// </summary>
		internal bool getOnExceptionToken()
		{
			bool token;
			lock(mMethodLockObj)
			{
				token = mOnExceptionToken;
				mOnExceptionToken = false;
			}
			return token;
		}

		/// <summary>
		/// Matches arguments that start with "-D" + key and returns the text after the last '='.
		/// For example, "-DApiLogLevel=debug" gives "debug", and "-DApiLogLevel=a=b" gives "b".
		/// Without '=', or with a different prefix, it returns null.
		/// </summary>
		private string parseSystemProperty(String prop, String key)
		{
			String val = null;
			if(prop.StartsWith("-D"+key))
			{
				int idx = prop.LastIndexOf('=');
				if(idx != -1)
				{
					val = prop.Substring(idx+1);
				}
			}
			return val;
		}

		/// <summary>
		/// Passing null stops the current handler by posting a QUIT marker and clears the field;
		/// passing null when none is set does nothing. A non-null listener while one exists throws,
		/// so replacing a listener takes a null call first.
		/// </summary>
		public void setPushMessageListener(PushMessageListener listener)
		{
			if(listener == null)
			{
				if(mPushMsgListener != null)
				{
					NofMsgVo pMsgVo = new NofMsgVo(MSG_TYPE_QUIT, 0, null, null, 0, 0, 0, 0, null);
					mPushMsgQ.Enqueue(pMsgVo);
					mPushMsgListener = null;
				}
			}
			else
			{
				if(mPushMsgListener != null)
				{
					throw new SafeTcpLinkApiException("Push message listener already exist!", SafeTcpLinkApiException.SAFEAPI_PUSH_LSR_EXIST);
				}
				mPushMsgListener = listener;
				// Each accepted listener gets its own handler thread reading mPushMsgQ.
				PushMsgHandler pHandler = new PushMsgHandler(mPushMsgQ, listener);
				Thread pHandlerThread = new Thread(new ThreadStart(pHandler.exec));
				pHandlerThread.Start();
			}
		}


		/// <summary>
		/// Requires a connection and a push listener, and rejects a pair already present in
		/// mSubInfoList. The pair is recorded only after a reply that is neither NACK nor QUIT; a
		/// NACK throws without dropping the connection.
		/// </summary>
		public void subscribe(String rid, String topic)
		{
			// check client connection
			if(mTcpClient == null || !mTcpClient.Connected)
			{
				throw new SafeTcpLinkApiException("Client not connected.", SafeTcpLinkApiException.SAFEAPI_NOT_CONNECTED);
			}

			// check push message listener
			if(mPushMsgListener == null)
			{
				throw new SafeTcpLinkApiException("Push message listener not set.", SafeTcpLinkApiException.SAFEAPI_NO_PUSH_LSR);
			}

			// check duplicate subscription
			for(int i = 0; i < mSubInfoList.Count; i++)
			{
				SubscribeInfo si = mSubInfoList[i];
				if(si.compare(rid, topic))
				{
					throw new DuplicateSubscriptionException("Topic already subscribed(topic="+topic+"  rid="+rid+").");
				}
			}

			SubscribeInfo subInfo = new SubscribeInfo(rid, topic);

			long seqno = getSeqno();
			SubscribeReqMsgVo reqMsg = new SubscribeReqMsgVo(MSG_TYPE_SUBSCRIBE, seqno, topic, rid);
			mRRMsgRecvQ.setRequestor(reqMsg, seqno);
			mRRMsgSendQ.Enqueue(reqMsg);

			if(mApiLogger != null)
			{
				System.Text.StringBuilder tmp = new System.Text.StringBuilder("Subscribe request sent: seqno=").Append(seqno);
				tmp.Append("  topic=").Append(topic).Append("  rid=").Append(rid);
				mApiLogger.logMsg(ApiLogger.DEBUG, tmp.ToString());
			}

			if(mTcpClient == null || !mTcpClient.Connected)
			{
				throw new SafeTcpLinkApiException("Send subscribe request failed because client was not connected: rid="+rid+"  topic="+topic, SafeTcpLinkApiException.SAFEAPI_NOT_CONNECTED);
			}

			// The wait passes 0 as the timeout, as do the other queue and subscription requests.
			MsgBaseVo resp = mRRMsgRecvQ.getRRMsg(reqMsg, seqno, 0);
			if(resp == null)
			{
				throw new SafeTcpLinkApiException("Subscribe topic timed out: topic="+topic + "  rid=" + rid, SafeTcpLinkApiException.SAFEAPI_TIMEOUT);
			}
			if(resp.getMsgType() == MSG_TYPE_NACK)
			{
				int reason = ((NakRespMsgVo)resp).getReasonCode();
				System.Text.StringBuilder tmp = new System.Text.StringBuilder("NACK reponse for subscribe request: seqno=").Append(resp.getSeqno());
				tmp.Append("  topic=").Append(topic);
				tmp.Append("  rid=").Append(rid);
				tmp.Append("  reason-code=").Append(reason);
				if(mApiLogger != null)
				{
					mApiLogger.logMsg(ApiLogger.DEBUG, tmp.ToString());
				}
				throw new SafeTcpLinkApiException(tmp.ToString(), reason);
			}
			if(resp.getMsgType() == MSG_TYPE_QUIT)
			{
				throw new SafeTcpLinkApiException("Connection reset.", SafeTcpLinkApiException.SAFEAPI_CONN_RESET);
			}
			mSubInfoList.Add(subInfo);
			if(mApiLogger != null)
			{
				System.Text.StringBuilder tmp = new System.Text.StringBuilder("Subscribe ack received: seqno=").Append(seqno);
				tmp.Append("  topic=").Append(topic).Append("  rid=").Append(rid);
				mApiLogger.logMsg(ApiLogger.LOG, tmp.ToString());
			}
			
		}

		/// <summary>
		/// The pair must already be in mSubInfoList, checked before anything is sent; it is removed
		/// only after a reply that is neither NACK nor QUIT.
		/// </summary>
		public void unsubscribe(String rid, String topic)
		{
			// check client connection
			if(mTcpClient == null || !mTcpClient.Connected)
			{
				throw new SafeTcpLinkApiException("Client not connected.", SafeTcpLinkApiException.SAFEAPI_NOT_CONNECTED);
			}
			// check existing subscription
			SubscribeInfo subInfo = null;
			for(int i = 0; i < mSubInfoList.Count; i++)
			{
				SubscribeInfo si = mSubInfoList[i];
				if(si.compare(rid, topic))
				{
					subInfo = si;
					break;
				}
			}
			if(subInfo == null)
			{
				throw new TopicNotSubscribedException("Topic not subscribed(topic="+topic+"  rid="+rid+").");
			}

			long seqno = getSeqno();
			SubscribeReqMsgVo reqMsg = new SubscribeReqMsgVo(MSG_TYPE_UNSUBSCRIBE, seqno, topic, rid);
			mRRMsgRecvQ.setRequestor(reqMsg, seqno);
			mRRMsgSendQ.Enqueue(reqMsg);

			if(mApiLogger != null)
			{
				System.Text.StringBuilder tmp = new System.Text.StringBuilder("Unsubscribe request sent: seqno=").Append(seqno);
				tmp.Append("  topic=").Append(topic).Append("  rid=").Append(rid);
				mApiLogger.logMsg(ApiLogger.DEBUG, tmp.ToString());
			}

			if(mTcpClient == null || !mTcpClient.Connected)
			{
				throw new SafeTcpLinkApiException("Send unsubscribe request failed because client was not connected: rid="+rid+"  topic="+topic, SafeTcpLinkApiException.SAFEAPI_NOT_CONNECTED);
			}

			MsgBaseVo resp = mRRMsgRecvQ.getRRMsg(reqMsg, seqno, 0);
			if(resp == null)
			{
				throw new SafeTcpLinkApiException("Unsubscribe topic timed out: topic="+topic + "  rid=" + rid, SafeTcpLinkApiException.SAFEAPI_TIMEOUT);
			}
			if(resp.getMsgType() == MSG_TYPE_NACK)
			{
				int reason = ((NakRespMsgVo)resp).getReasonCode();
				System.Text.StringBuilder tmp = new System.Text.StringBuilder("NACK reponse for unsubscribe request: seqno=").Append(resp.getSeqno());
				tmp.Append("  topic=").Append(topic);
				tmp.Append("  rid=").Append(rid);
				tmp.Append("  reason-code=").Append(reason);
				if(mApiLogger != null)
				{
					mApiLogger.logMsg(ApiLogger.DEBUG, tmp.ToString());
				}
				throw new SafeTcpLinkApiException(tmp.ToString(), reason);
			}
			if(resp.getMsgType() == MSG_TYPE_QUIT)
			{
				throw new SafeTcpLinkApiException("Connection reset.", SafeTcpLinkApiException.SAFEAPI_CONN_RESET);
			}
			System.Text.StringBuilder tmp1 = new System.Text.StringBuilder("Unsubscribe ack received: seqno=").Append(seqno);
			tmp1.Append("  topic=").Append(topic).Append("  rid=").Append(rid);
			if(mApiLogger != null)
			{
				mApiLogger.logMsg(ApiLogger.LOG, tmp1.ToString());
			}
			mSubInfoList.Remove(subInfo);
		}

		internal byte[] getTcpLinkSymKey()
		{
			return mSymKey;
		}



		/// <summary>
		/// Overloads with no selector and ackAfterCallback false, which means AUTO_ACKNOWLEDGE.
		/// </summary>
		public void setQMsgListener(String qname, QMsgListener lsr)
		{
			setQMsgListener(qname, null, lsr, false);
		}
		public void setQMsgListener(String qname, String selector, QMsgListener lsr)
		{
			setQMsgListener(qname, selector, lsr, false);
		}
		/// <summary>
		/// The first listener for a queue name creates a QMsgReceiver and, when connected, starts
		/// its thread. Later listeners join the same receiver, whose selector and acknowledge mode
		/// were fixed by the first call. A null listener sends a reset and removes the entry; null
		/// for an unknown queue does nothing.
		/// </summary>
		public void setQMsgListener(String qname, String selector, QMsgListener lsr, bool ackAfterCallback)
		{
			if(mQMsgListenerMap == null)
			{
				if(lsr == null)
				{
					return;
				}
				mQMsgListenerMap = new Hashtable();
			}
			QMsgReceiver q = (QMsgReceiver)mQMsgListenerMap[qname];
			if(q == null)
			{
				if(lsr == null)
				{
					return;
				}
				q = new QMsgReceiver(this, mRRMsgSendQ, qname, selector, lsr, ackAfterCallback);
				mQMsgListenerMap.Add(qname, q);
				// When not connected, the receiver is stored in the map without init or a thread.
				if(mTcpClient != null && mTcpClient.Connected)
				{
					// init runs on the caller's thread, so the first no-wait receive and any
					// exception it throws happen inside setQMsgListener.
					q.init();
					Thread qThread = new Thread(new ThreadStart(q.exec));
					qThread.Start();
				}
			}
			else
			{
				if(lsr == null)
				{
					q.sendResetQMsgListener();
					mQMsgListenerMap.Remove(qname);
				}
				else
				{
					q.addQMsgListener(lsr);
				}
			}
		}

		/// <summary>
		/// Runs one receive loop per queue name and hands messages to its listeners in turn.
		/// mRecvrStatus is set to RESET from another thread by sendResetQMsgListener and read by
		/// the loop.
		/// </summary>
		private class QMsgReceiver
		{
			private const int RECVR_STATUS_NORMAL = 0;
			private const int RECVR_STATUS_RESET = 1;
			private String[] mStatusStr = { "Normal", "Reset" };
			
			private String mQName = null;
			private bool mAckAfterCallback = false;
			private QMsg mFirstQMsg = null;
			/// <summary>
			/// Sequence number of the receive request currently outstanding; it is sent in the
			/// reset request.
			/// </summary>
			private long mSeqno = 0;
			private int mAckMode = 0;
			private int mRecvrStatus = RECVR_STATUS_NORMAL;
			private List<QMsgListener> mQMsgListeners = new List<QMsgListener>();
			/// <summary>
			/// Round-robin counter: with 3 listeners, counts 0, 1, 2, 3 pick listeners 0, 1, 2, 0.
			/// </summary>
			private int mMsgCount = 0;

			/// <summary>
			/// Id of the last delivered message, sent as the piggyback id with the next
			/// CLIENT_ACKNOWLEDGE request.
			/// </summary>
			private long mPbMsgId = 0;

			private SafeTcpLinkApi mApi = null;
			private InnerMsgQ<MsgBaseVo> mRRMsgSendQ = null;
			private String mSelector = null;

			internal QMsgReceiver(SafeTcpLinkApi api, InnerMsgQ<MsgBaseVo> q, String qname, String selector, QMsgListener lst, bool ackAfterCallback)
			{
				mApi = api;
				mQName = qname;
				mSelector = selector;
				mQMsgListeners.Add(lst);
				mAckAfterCallback = ackAfterCallback;
				mRRMsgSendQ = q;
				// ackAfterCallback selects CLIENT_ACKNOWLEDGE, which makes receiveQMsg4Listener
				// use the piggyback request types.
				if(mAckAfterCallback)
				{
					mAckMode = CLIENT_ACKNOWLEDGE;
				}
				else
				{
					mAckMode = AUTO_ACKNOWLEDGE;
				}
			}
			/// <summary>
			/// Takes one message without waiting before the thread starts; lsr_flag is true only
			/// when a selector is set, which picks the NOWAIT_LISTENER request type.
			/// </summary>
			internal void init()
			{
				if(mSelector == null)
				{
					mFirstQMsg = mApi.receiveQMsgNoWait(mQName, null, mAckMode, false);
				}
				else
				{
					mFirstQMsg = mApi.receiveQMsgNoWait(mQName, mSelector, mAckMode, true);
				}
			}
			internal void exec()
			{
				QMsg qmsg = null;
				if(mApiLogger != null)
				{
					System.Text.StringBuilder tmp = new System.Text.StringBuilder("Queue message listener thread started: qname=").Append(mQName);
					mApiLogger.logMsg(ApiLogger.DEBUG, tmp.ToString());
				}

				try
				{
					// insert fist qmsg from receiveQMsgNoWait
					if(mFirstQMsg != null)
					{
						mPbMsgId = mFirstQMsg.getQMsgId();

						QMsgListener lst = mQMsgListeners[mMsgCount++%mQMsgListeners.Count];
						if(mApiLogger != null)
						{
							System.Text.StringBuilder tmp = new System.Text.StringBuilder("Queue message received: qname=");
							tmp.Append(mFirstQMsg.getQName()).Append("  msg-len=").Append(mFirstQMsg.getMsg().Length);
							mApiLogger.logMsg(ApiLogger.LOG, tmp.ToString());
						}
						lst.onQMsg(mFirstQMsg);
						mFirstQMsg = null;
					}

					// The reset flag is read only between requests. A reset answered by
					// MSG_TYPE_QMSG_LISTENER_RESET makes receiveQMsg4Listener return null, the
					// loop continues, sees RESET and breaks. A SafeTcpLinkApiException also ends
					// the loop through the outer catch.
					while(true)
					{
						/* check listener reset */
						if(mRecvrStatus == RECVR_STATUS_RESET)
						{
							break;
						}

						// A new sequence number for each request is kept in mSeqno so that a reset
						// can name the outstanding request.
						mSeqno = mApi.getSeqno();
						qmsg = mApi.receiveQMsg4Listener(mSeqno, mQName, mSelector, 0, mAckMode, mPbMsgId);
						if(qmsg == null)
						{
							if(mApiLogger != null)
							{
								mApiLogger.logMsg(ApiLogger.WARN, "Null queue message received!");
							}
							continue;
						}

						mPbMsgId = qmsg.getQMsgId();

						QMsgListener lst = mQMsgListeners[mMsgCount++%mQMsgListeners.Count];

						if(mApiLogger != null)
						{
							System.Text.StringBuilder tmp = new System.Text.StringBuilder("Queue message received: qname=");
							tmp.Append(qmsg.getQName()).Append("  msg-len=").Append(qmsg.getMsg().Length);
							mApiLogger.logMsg(ApiLogger.LOG, tmp.ToString());
						}
						// An exception from a listener is logged and that message is dropped; the
						// loop keeps receiving.
						try
						{
							lst.onQMsg(qmsg);
						}
						catch(Exception ee)
						{
							if(mApiLogger != null)
							{
								System.Text.StringBuilder tmp = new System.Text.StringBuilder("Exception raised while executing onQMsg()and message dropped:");
								tmp.Append(" qname=").Append(qmsg.getQName());
								tmp.Append("  msg-id=").Append(qmsg.getQMsgId());
								tmp.Append("  err=").Append(ee.ToString());
								mApiLogger.logMsg(ApiLogger.FATAL, tmp.ToString());
							}
						}
					}
				}
				catch(SafeTcpLinkApiException se)
				{
					if(mApiLogger != null)
					{
						System.Text.StringBuilder tmp = new System.Text.StringBuilder("Receive queue message failed: qname=");
						tmp.Append(mQName).Append("  msg=").Append(se.ToString());
						mApiLogger.logMsg(ApiLogger.FATAL, tmp.ToString());
					}
				}
				// In CLIENT_ACKNOWLEDGE mode, one commit for the queue is sent after the loop
				// ends; a failure there is only logged.
				if(mAckAfterCallback)
				{
					try
					{
						mApi.acknowledge(mQName);
					}
					catch(SafeTcpLinkApiException se)
					{
						System.Text.StringBuilder tmp = new System.Text.StringBuilder("Acknowledge queue message failed: qname=");
						tmp.Append(mQName).Append("  msg=").Append(se.ToString());
						if(mApiLogger != null)
						{
							mApiLogger.logMsg(ApiLogger.WARN, tmp.ToString());
						}
					}
				}

				if(mApiLogger != null)
				{
					System.Text.StringBuilder tmp = new System.Text.StringBuilder("Queue message listener ended: qname=").Append(mQName);
					mApiLogger.logMsg(ApiLogger.DEBUG, tmp.ToString());
				}
			}

			/// <summary>
			/// Does nothing when disconnected, leaving the status NORMAL. The reset request is
			/// queued without setRequestor, so nothing waits for a reply here; the loop sees the
			/// status change instead.
			/// </summary>
			internal void sendResetQMsgListener()
			{
				if(!mApi.isConnected())
				{
					return;
				}
				mRecvrStatus = RECVR_STATUS_RESET;
				long seqno = mApi.getSeqno();
				ResetQListenerMsgVo req = new ResetQListenerMsgVo(seqno, mQName, mAckMode, mSeqno);
				if(mApiLogger != null)
				{
					System.Text.StringBuilder tmp = new System.Text.StringBuilder("Reset queue message listener sent: qname=");
					tmp.Append(mQName).Append("  seqno=").Append(seqno);
					tmp.Append("  mode=").Append(mAckMode).Append("  seqno=").Append(mSeqno);
					mApiLogger.logMsg(ApiLogger.DEBUG, tmp.ToString());
				}
				mRRMsgSendQ.Enqueue(req);
			}
			internal void addQMsgListener(QMsgListener lsr)
			{
				mQMsgListeners.Add(lsr);
			}
		}


		/// <summary>
		/// Overloads with AUTO_ACKNOWLEDGE and lsr_flag false.
		/// </summary>
		public QMsg receiveQMsgNoWait(String qname)
		{
			return receiveQMsgNoWait(qname, null, AUTO_ACKNOWLEDGE, false);
		}
		public QMsg receiveQMsgNoWait(String qname, String selector) {
			return receiveQMsgNoWait(qname, selector, AUTO_ACKNOWLEDGE, false);
		}
		/// <summary>
		/// Unlike receiveQMsg, the connection is checked before the mode.
		/// MSG_TYPE_QMSG_NOT_AVAILABLE and a NACK with ERR_RECV_QMSG_TIMEOUT both return null; both
		/// QMSG and QMSG_PROPERTY replies are accepted, and the message property is copied into the
		/// result.
		/// </summary>
		public QMsg receiveQMsgNoWait(String qname, String selector, int mode, bool lsr_flag)
		{
			QMsg recvMsg = null;
			if(mTcpClient == null || !mTcpClient.Connected)
			{
				throw new SafeTcpLinkApiException("Client not connected.", SafeTcpLinkApiException.SAFEAPI_NOT_CONNECTED);
			}
			if((mode != AUTO_ACKNOWLEDGE)&&(mode != CLIENT_ACKNOWLEDGE))
			{
				throw new SafeTcpLinkApiException("Invalid acknowledge mode. It must be AUTO_ACKNOWLEDGE or CLIENT_ACKNOWLEDGE: mode="+mode);
			}

			long seqno = getSeqno();
			QRcvMsgVo reqMsg = null;
			if(selector == null)
			{
				reqMsg = new QRcvMsgVo(MSG_TYPE_QRCV_MSG_NOWAIT, seqno, qname, mode, 0);
			}
			else
			{
				// lsr_flag matters only when a selector is given; without one, the plain no-wait
				// type is used.
				if(lsr_flag)
				{
					reqMsg = new QRcvMsgVo(MSG_TYPE_QRCV_SELECTOR_MSG_NOWAIT_LISTENER, seqno, qname, selector, mode, 0);
				}
				else
				{
					reqMsg = new QRcvMsgVo(MSG_TYPE_QRCV_SELECTOR_MSG_NOWAIT, seqno, qname, selector, mode, 0);
				}
			}
			
			mRRMsgRecvQ.setRequestor(reqMsg, seqno);
			mRRMsgSendQ.Enqueue(reqMsg);

			if(mApiLogger != null)
			{
				System.Text.StringBuilder tmp = new System.Text.StringBuilder("Receive queue message nowait request sent: qname=").Append(qname);
				tmp.Append("  seqno=").Append(seqno);
				mApiLogger.logMsg(ApiLogger.DEBUG, tmp.ToString());
			}

			if(mTcpClient == null || !mTcpClient.Connected)
			{
				throw new SafeTcpLinkApiException("Request for receive queue message nowait failed.", SafeTcpLinkApiException.SAFEAPI_NOT_CONNECTED);
			}
			MsgBaseVo resp = mRRMsgRecvQ.getRRMsg(reqMsg, seqno, 0);
			if(resp == null)
			{
				throw new SafeTcpLinkApiException("Receive queue message no wait timed out: queue="+qname + "  seqno=" + seqno, SafeTcpLinkApiException.SAFEAPI_TIMEOUT);
			}

			if(resp.getMsgType() == MSG_TYPE_NACK)
			{
				int reason = ((NakRespMsgVo)resp).getReasonCode();
				if(reason == SafeTcpLinkApiException.ERR_RECV_QMSG_TIMEOUT)
				{  /* no message available */
					return null;
				}
				System.Text.StringBuilder tmp = new System.Text.StringBuilder("NACK reponse for receiving queue message nowait: qname=");
				tmp.Append(qname).Append("  seqno=");
				tmp.Append(resp.getSeqno()).Append("  reason-code=").Append(reason);

				if(mApiLogger != null)
				{
					mApiLogger.logMsg(ApiLogger.DEBUG, tmp.ToString());
				}

				if(reason == SafeTcpLinkApiException.ERR_INVALID_QNAME)
				{
					throw new SafeTcpLinkApiException("Queue not defined in server: qname=" + qname + "  reason-code="+reason, reason);
				}

				cleanup();
				throw new SafeTcpLinkApiException(tmp.ToString(), reason);
			}
			else if(resp.getMsgType() == MSG_TYPE_QUIT)
			{
				throw new SafeTcpLinkApiException("Connection reset.", SafeTcpLinkApiException.SAFEAPI_CONN_RESET);
			}
			else if(resp.getMsgType() == MSG_TYPE_QMSG_NOT_AVAILABLE)
			{
				if(mApiLogger != null)
				{
					System.Text.StringBuilder tmp = new System.Text.StringBuilder("Queue message not available for receive queue message nowait: qname=").Append(qname);
					mApiLogger.logMsg(ApiLogger.LOG, tmp.ToString());
				}
				return null;
			}
			else if((resp.getMsgType() == MSG_TYPE_QMSG)||(resp.getMsgType() == MSG_TYPE_QMSG_PROPERTY))
			{
				QMsgVo q = (QMsgVo)resp;
				recvMsg = new QMsg(qname, q.getPriority(), q.getTtl(), q.getAcknowledgeMode(), q.getRedeliveryFlag(), q.getCompressionFlag(), q.getEncryptionFlag(), q.getMsg());
				recvMsg.setQMsgId(q.getQMsgId());
				recvMsg.setMsgProperty(q.getMsgProperty());
				if(mApiLogger != null)
				{
					System.Text.StringBuilder tmp = new System.Text.StringBuilder("Queue message received: qname=").Append(recvMsg.getQName());
					tmp.Append("  seqno=").Append(q.getSeqno());
					tmp.Append("  property=").Append(q.getMsgProperty());
					tmp.Append("  msgid=").Append(q.getQMsgId());
					tmp.Append("  priority=").Append(q.getPriority());
					tmp.Append("  ttl=").Append(q.getTtl());
					tmp.Append("  len=").Append((q.getMsg()).Length);
					mApiLogger.logMsg(ApiLogger.LOG, tmp.ToString());
				}
			}
			else
			{
				throw new SafeTcpLinkApiException("Invalid response queue message type: type="+resp.getMsgType());
			}
			return recvMsg;
		}

		/// <summary>
		/// Used only by QMsgReceiver, which supplies seqno so it can record it for resets. Unlike
		/// the public receive methods, a null reply returns null instead of throwing, so the loop
		/// simply retries.
		/// </summary>
		private QMsg receiveQMsg4Listener(long seqno, String qname, String selector, int timeout, int mode, long pmsgid)
		{
			QMsg recvMsg = null;
			if(mTcpClient == null || !mTcpClient.Connected)
			{
				throw new SafeTcpLinkApiException("Client not connected.", SafeTcpLinkApiException.SAFEAPI_NOT_CONNECTED);
			}

			QRcvMsgVo reqMsg = null;
			// CLIENT_ACKNOWLEDGE requests carry the previous message id as a piggyback value;
			// AUTO_ACKNOWLEDGE uses the ordinary receive types.
			if(mode == CLIENT_ACKNOWLEDGE)
			{
				if(selector == null)
				{
					reqMsg = new QRcvMsgVo(MSG_TYPE_QRCV_MSG_PIGGYBACK, seqno, qname, mode, timeout);
				}
				else
				{
					reqMsg = new QRcvMsgVo(MSG_TYPE_QRCV_SELECTOR_MSG_PIGGYBACK, seqno, qname, selector, mode, timeout);
				}
				reqMsg.setPiggybackMsgId(pmsgid);
				if(mApiLogger != null)
				{
					System.Text.StringBuilder tmp = new System.Text.StringBuilder("Receive queue message with piggyback for listener request sent: qname=").Append(qname);
					tmp.Append("  seqno=").Append(seqno);
					tmp.Append("  selector=").Append(selector);
					tmp.Append("  pb-msgid=").Append(pmsgid);
					tmp.Append("  timeout=").Append(timeout);
					mApiLogger.logMsg(ApiLogger.LOG, tmp.ToString());
				}
			}
			else
			{
				if(selector == null)
				{
					reqMsg = new QRcvMsgVo(MSG_TYPE_QRCV_MSG, seqno, qname, mode, timeout);
				}
				else
				{
					reqMsg = new QRcvMsgVo(MSG_TYPE_QRCV_SELECTOR_MSG, seqno, qname, selector, mode, timeout);
				}
				if(mApiLogger != null)
				{
					System.Text.StringBuilder tmp = new System.Text.StringBuilder("Receive queue message for listener request sent: qname=").Append(qname);
					tmp.Append("  seqno=").Append(seqno);
					tmp.Append("  selector=").Append(selector);
					tmp.Append("  timeout=").Append(timeout);
					mApiLogger.logMsg(ApiLogger.LOG, tmp.ToString());
				}
			}

			mRRMsgRecvQ.setRequestor(reqMsg, seqno);
			mRRMsgSendQ.Enqueue(reqMsg);

			if(mTcpClient == null || !mTcpClient.Connected)
			{
				throw new SafeTcpLinkApiException("Request for queue message failed.", SafeTcpLinkApiException.SAFEAPI_NOT_CONNECTED);
			}

			MsgBaseVo resp = mRRMsgRecvQ.getRRMsg(reqMsg, seqno, 0);
			if(resp == null)
			{
				return null;
			}

			if(resp.getMsgType() == MSG_TYPE_NACK)
			{
				int reason = ((NakRespMsgVo)resp).getReasonCode();
				if(reason == SafeTcpLinkApiException.ERR_RECV_QMSG_TIMEOUT)
				{  /* no message available */
					return null;
				}
				System.Text.StringBuilder tmp = new System.Text.StringBuilder("NACK reponse for receiving queue message with listener: qname=");
				tmp.Append(qname).Append("  seqno=").Append(resp.getSeqno());
				tmp.Append("  reason-code=").Append(reason);
				if(mApiLogger != null)
				{
					mApiLogger.logMsg(ApiLogger.DEBUG, tmp.ToString());
				}
				if(reason == SafeTcpLinkApiException.ERR_INVALID_QNAME)
				{
					throw new SafeTcpLinkApiException("Queue not defined in server: qname=" + qname + "  reason-code="+reason, reason);
				}
				cleanup();
				throw new SafeTcpLinkApiException(tmp.ToString(), reason);
			}
			else if(resp.getMsgType() == MSG_TYPE_QMSG_LISTENER_RESET)
			{
				if(mApiLogger != null)
				{
					System.Text.StringBuilder tmp = new System.Text.StringBuilder("Queue message listener reset: qname=").Append(qname);
					mApiLogger.logMsg(ApiLogger.DEBUG, tmp.ToString());
				}
			}
			else if(resp.getMsgType() == MSG_TYPE_QUIT)
			{
				throw new SafeTcpLinkApiException("Connection reset.", SafeTcpLinkApiException.SAFEAPI_CONN_RESET);
			}
			else if(resp.getMsgType() == MSG_TYPE_QMSG)
			{
				QMsgVo q = (QMsgVo)resp;
				recvMsg = new QMsg(qname, q.getPriority(), q.getTtl(), q.getAcknowledgeMode(), q.getRedeliveryFlag(), q.getCompressionFlag(), q.getEncryptionFlag(), q.getMsg());
				recvMsg.setQMsgId(q.getQMsgId());
				if(mApiLogger != null)
				{
					System.Text.StringBuilder tmp = new System.Text.StringBuilder("Queue message received for listener: qname=").Append(qname);
					tmp.Append("  seqno=").Append(q.getSeqno());
					tmp.Append("  msg-id=").Append(q.getQMsgId());
					tmp.Append("  compresssion=").Append(q.getCompressionFlag());
					tmp.Append("  encryption=").Append(q.getEncryptionFlag());
					tmp.Append("  mode=").Append(q.getAcknowledgeMode());
					tmp.Append("  priority=").Append(q.getPriority());
					tmp.Append("  ttl=").Append(q.getTtl());
					tmp.Append("  redelivered=").Append(q.getRedeliveryFlag());
					tmp.Append("  len=").Append(q.getMsgTotalLen());
					mApiLogger.logMsg(ApiLogger.LOG, tmp.ToString());
				}
			}
			else
			{
				throw new SafeTcpLinkApiException("Invalid response queue message type: type="+resp.getMsgType());
			}

			return recvMsg;
		}


		/// <summary>
		/// Sends a commit for all pending messages of qname and waits. A NACK throws without
		/// calling cleanup.
		/// </summary>
		public void acknowledge(String qname)
		{
			if(mTcpClient == null || !mTcpClient.Connected)
			{
				throw new SafeTcpLinkApiException("Client not connected.", SafeTcpLinkApiException.SAFEAPI_NOT_CONNECTED);
			}
			long seqno = getSeqno();
			InstructQMsgVo reqMsg = new InstructQMsgVo(MSG_TYPE_QMSG_COMMIT, seqno, qname);
			mRRMsgRecvQ.setRequestor(reqMsg, seqno);
			mRRMsgSendQ.Enqueue(reqMsg);

			if(mApiLogger != null)
			{
				System.Text.StringBuilder tmp = new System.Text.StringBuilder("Commit queue messages request sent: qname=").Append(qname);
				tmp.Append("  seqno=").Append(seqno);
				mApiLogger.logMsg(ApiLogger.DEBUG, tmp.ToString());
			}

			if(mTcpClient == null || !mTcpClient.Connected)
			{
				throw new SafeTcpLinkApiException("Commit queue message request send failed.", SafeTcpLinkApiException.SAFEAPI_NOT_CONNECTED);
			}

			MsgBaseVo resp = mRRMsgRecvQ.getRRMsg(reqMsg, seqno, 0);
			if(resp == null)
			{
				throw new SafeTcpLinkApiException("Acknowledge queue message timed out: queue="+qname + "  seqno=" + seqno, SafeTcpLinkApiException.SAFEAPI_TIMEOUT);
			}
			if(resp.getMsgType() == MSG_TYPE_NACK)
			{
				int reason = ((NakRespMsgVo)resp).getReasonCode();
				System.Text.StringBuilder tmp = new System.Text.StringBuilder("NACK reponse for commit queue messages: seqno=").Append(seqno);
				tmp.Append("  qname=").Append(qname).Append("  reason-code=").Append(reason);
				if(mApiLogger != null)
				{
					mApiLogger.logMsg(ApiLogger.WARN, tmp.ToString());
				}
				throw new SafeTcpLinkApiException(tmp.ToString(), reason);
			}
			if(resp.getMsgType() == MSG_TYPE_QUIT)
			{
				throw new SafeTcpLinkApiException("Connection reset.", SafeTcpLinkApiException.SAFEAPI_CONN_RESET);
			}

			if(mApiLogger != null)
			{
				System.Text.StringBuilder tmp = new System.Text.StringBuilder("Commit queue message ack received: seqno=").Append(seqno);
				mApiLogger.logMsg(ApiLogger.LOG, tmp.ToString());
			}
		}

		/// <summary>
		/// Works like setPushMessageListener: null posts a QUIT marker on mAsyncMsgQ and clears the
		/// field; a second non-null listener throws; each accepted listener gets its own
		/// AsyncMsgHandler thread.
		/// </summary>
		public void setAsyncMessageListener(AsyncMessageListener listener)
		{
			if(listener == null)
			{
				if(mAsyncMsgListener != null)
				{
					RRMsgVo rMsgVo = new RRMsgVo(MSG_TYPE_QUIT, 0, null, null);
					mAsyncMsgQ.Enqueue(rMsgVo);
					mAsyncMsgListener = null;
				}
			}
			else
			{
				if(mAsyncMsgListener != null)
				{
					throw new SafeTcpLinkApiException("Async message listener already exist!", SafeTcpLinkApiException.SAFEAPI_ASYNC_LSR_EXIST);
				}
				mAsyncMsgListener = listener;
				AsyncMsgHandler aHnd = new AsyncMsgHandler(mAsyncMsgQ, listener);
				Thread aHndThread = new Thread(new ThreadStart(aHnd.exec));
				aHndThread.Start();
			}
		}

		/// <summary>
		/// Bulk subscribe of many rids to one topic. Any pair already recorded aborts the call
		/// before sending. Payload: type byte 1, topic, count, then each rid. The request goes
		/// through sendSyncRequest with a 30-second timeout, and the pairs are recorded only if
		/// that returns normally.
		/// </summary>
		public void subscribe(String[] rids, String topic)
		{
			// check client connection
			if(mTcpClient == null || !mTcpClient.Connected)
			{
				throw new SafeTcpLinkApiException("Client not connected.", SafeTcpLinkApiException.SAFEAPI_NOT_CONNECTED);
			}

			// check push message listener
			if(mPushMsgListener == null)
			{
				throw new SafeTcpLinkApiException("Push message listener not set.", SafeTcpLinkApiException.SAFEAPI_NO_PUSH_LSR);
			}

			// check duplicate subscription
			for(int i = 0; i < rids.Length; i++)
			{
				String rid = rids[i];
				for(int j = 0; j < mSubInfoList.Count; j++)
				{
					SubscribeInfo si = mSubInfoList[j];
					if(si.compare(rid, topic))
					{
						throw new DuplicateSubscriptionException("Topic already subscribed: topic="+topic + "  rid=" + rid);
					}
				}
			}
			SacOutputBuffer sbuf = new SacOutputBuffer();
			try
			{
				sbuf.writeByte(TYPE_MULTIPLE_RIDS_SUBSCRIPTION);
				sbuf.writeShortString(topic);
				sbuf.writeInt(rids.Length);
				for(int i = 0; i < rids.Length; i++)
				{
					String rid = rids[i];
					sbuf.writeShortString(rid);
					if(mApiLogger != null)
					{
						System.Text.StringBuilder tmp = new System.Text.StringBuilder("Sending bulk subscribe request: topic=").Append(topic);
						tmp.Append("  rid=").Append(rid);
						mApiLogger.logMsg(ApiLogger.DEBUG, tmp.ToString());
					}
				}

				sendSyncRequest(NOF_DELEGATE_SACLET_ID, false, false, sbuf.getByteArray(), 30);
				for(int i = 0; i < rids.Length; i++)
				{
					String rid = rids[i];
					SubscribeInfo subInfo = new SubscribeInfo(rid, topic);
					mSubInfoList.Add(subInfo);
				}
			}
			finally
			{
				sbuf.close();
			}
		}
		/// <summary>
		/// Bulk subscribe of one rid to many topics. Payload: type byte 3, rid, count, then each
		/// topic; the pairs are recorded only after the sync request returns.
		/// </summary>
		public void subscribe(String rid, String[] topics)
		{
			// check client connection
			if(mTcpClient == null || !mTcpClient.Connected)
			{
				throw new SafeTcpLinkApiException("Client not connected.", SafeTcpLinkApiException.SAFEAPI_NOT_CONNECTED);
			}

			// check push message listener
			if(mPushMsgListener == null)
			{
				throw new SafeTcpLinkApiException("Push message listener not set.", SafeTcpLinkApiException.SAFEAPI_NO_PUSH_LSR);
			}

			// check duplicate subscription
			for(int i = 0; i < topics.Length; i++)
			{
				String topic = topics[i];
				for(int j = 0; j < mSubInfoList.Count; j++)
				{
					SubscribeInfo si = mSubInfoList[j];
					if(si.compare(rid, topic))
					{
						throw new DuplicateSubscriptionException("Topic already subscribed: topic="+topic + "  rid=" + rid);
					}
				}
			}

			SacOutputBuffer sbuf = new SacOutputBuffer();
			try
			{
				sbuf.writeByte(TYPE_MULTIPLE_TOPICS_SUBSCRIPTION);
				sbuf.writeShortString(rid);
				sbuf.writeInt(topics.Length);

				for(int i = 0; i < topics.Length; i++)
				{
					String topic = topics[i];
					sbuf.writeShortString(topic);
					if(mApiLogger != null)
					{
						System.Text.StringBuilder tmp = new System.Text.StringBuilder("Sending bulk subscribe request: topic=").Append(topic);
						tmp.Append("  rid=").Append(rid);
						mApiLogger.logMsg(ApiLogger.DEBUG, tmp.ToString());
					}
				}
				sendSyncRequest(NOF_DELEGATE_SACLET_ID, false, false, sbuf.getByteArray(), 30);
				for(int i = 0; i < topics.Length; i++)
				{
					String topic = topics[i];
					SubscribeInfo subInfo = new SubscribeInfo(rid, topic);
					mSubInfoList.Add(subInfo);
				}
			}
			finally
			{
				sbuf.close();
			}
		}
		/// <summary>
		/// Pairs rids[i] with topics[i]. For example, rids {a, b} and topics {t1, t2} subscribe (a,
		/// t1) and (b, t2). Empty or unequal arrays are rejected before any duplicate check.
		/// </summary>
		public void subscribe(String[] rids, String[] topics)
		{
			// check client connection
			if(mTcpClient == null || !mTcpClient.Connected)
			{
				throw new SafeTcpLinkApiException("Client not connected.", SafeTcpLinkApiException.SAFEAPI_NOT_CONNECTED);
			}

			// check push message listener
			if(mPushMsgListener == null)
			{
				throw new SafeTcpLinkApiException("Push message listener not set.", SafeTcpLinkApiException.SAFEAPI_NO_PUSH_LSR);
			}

			// check rid, topic size
			if((rids.Length == 0)||(topics.Length == 0)||(rids.Length != topics.Length))
			{
				throw new SafeTcpLinkApiException("Invalid or mismatch rid or topic size: rid-size="+rids.Length+"  topic-size="+topics.Length);
			}

			// check duplicate subscription
			for(int i = 0; i < topics.Length; i++)
			{
				for(int j = 0; j < mSubInfoList.Count; j++)
				{
					SubscribeInfo si = mSubInfoList[j];
					if(si.compare(rids[i], topics[i]))
					{
						throw new DuplicateSubscriptionException("Topic already subscribed: topic="+topics[i] + "  rid=" + rids[i]);
					}
				}
			}

			SacOutputBuffer sbuf = new SacOutputBuffer();
			try
			{
				// Payload: type byte 5, pair count, then topic before rid for each pair.
				sbuf.writeByte(TYPE_MULTIPLE_TOPICS_AND_RIDS_SUBSCRIPTION);
				sbuf.writeInt(topics.Length);

				for(int i = 0; i < rids.Length; i++)
				{
					sbuf.writeShortString(topics[i]);
					sbuf.writeShortString(rids[i]);
					if(mApiLogger != null)
					{
						System.Text.StringBuilder tmp = new System.Text.StringBuilder("Sending bulk subscribe request: topic=").Append(topics[i]);
						tmp.Append("  rid=").Append(rids[i]);
						mApiLogger.logMsg(ApiLogger.DEBUG, tmp.ToString());
					}
				}
				sendSyncRequest(NOF_DELEGATE_SACLET_ID, false, false, sbuf.getByteArray(), 30);
				for(int i = 0; i < rids.Length; i++)
				{
					SubscribeInfo subInfo = new SubscribeInfo(rids[i], topics[i]);
					mSubInfoList.Add(subInfo);
				}

			}
			finally
			{
				sbuf.close();
			}
		}

		/// <summary>
		/// Every topic must already be subscribed for rid, checked before anything is sent.
		/// Matching entries are collected first and removed only after the sync request returns.
		/// Payload: type byte 4, rid, count, topics.
		/// </summary>
		public void unsubscribe(String rid, String[] topics)
		{
			// check client connection
			if(mTcpClient == null || !mTcpClient.Connected)
			{
				throw new SafeTcpLinkApiException("Client not connected.", SafeTcpLinkApiException.SAFEAPI_NOT_CONNECTED);
			}

			List<SubscribeInfo> tList = new List<SubscribeInfo>();
			// check existing subscription
			for(int i = 0; i < topics.Length; i++)
			{
				String topic = topics[i];
				bool found = false;
				for(int j = 0; j < mSubInfoList.Count; j++)
				{
					SubscribeInfo si = mSubInfoList[j];
					if(si.compare(rid, topic))
					{
						tList.Add(si);
						found = true;
						break;
					}
				}
				if(!found)
				{
					throw new TopicNotSubscribedException("Topic not subscribed: topic="+topic + "  rid=" + rid);
				}
			}
			
			SacOutputBuffer sbuf = new SacOutputBuffer();
			try
			{
				sbuf.writeByte(TYPE_MULTIPLE_TOPICS_UNSUBSCRIPTION);
				sbuf.writeShortString(rid);
				sbuf.writeInt(topics.Length);
				for(int i = 0; i < topics.Length; i++)
				{
					String topic = topics[i];
					sbuf.writeShortString(topic);
					if(mApiLogger != null)
					{
						System.Text.StringBuilder tmp = new System.Text.StringBuilder("Sending bulk unsubscribe request: topic=").Append(topic);
						tmp.Append("  rid=").Append(rid);
						mApiLogger.logMsg(ApiLogger.DEBUG, tmp.ToString());
					}
				}
				sendSyncRequest(NOF_DELEGATE_SACLET_ID, false, false, sbuf.getByteArray(), 30);
				for(int i = 0; i < tList.Count; i++)
				{
					mSubInfoList.Remove(tList[i]);
				}
				tList.Clear();
				tList = null;
			}
			finally
			{
				sbuf.close();
			}
		}
		/// <summary>
		/// Same pattern for many rids on one topic. Payload: type byte 2, topic, count, then each
		/// rid.
		/// </summary>
		public void unsubscribe(String[] rids, String topic)
		{
			// check client connection
			if(mTcpClient == null || !mTcpClient.Connected)
			{
				throw new SafeTcpLinkApiException("Client not connected.", SafeTcpLinkApiException.SAFEAPI_NOT_CONNECTED);
			}

			List<SubscribeInfo> tList = new List<SubscribeInfo>();
			// check existing subscription
			for(int i = 0; i < rids.Length; i++)
			{
				String rid = rids[i];
				bool found = false;
				for(int j = 0; j < mSubInfoList.Count; j++)
				{
					SubscribeInfo si = mSubInfoList[j];
					if(si.compare(rid, topic))
					{
						tList.Add(si);
						found = true;
						break;
					}
				}
				if(!found)
				{
					throw new TopicNotSubscribedException("Topic not subscribed: topic="+topic + "  rid=" + rid);
				}
			}
			
			SacOutputBuffer sbuf = new SacOutputBuffer();
			try
			{
				sbuf.writeByte(TYPE_MULTIPLE_RIDS_UNSUBSCRIPTION);
				sbuf.writeShortString(topic);
				sbuf.writeInt(rids.Length);
				for(int i = 0; i < rids.Length; i++)
				{
					String rid = rids[i];
					sbuf.writeShortString(rid);
					if(mApiLogger != null)
					{
						System.Text.StringBuilder tmp = new System.Text.StringBuilder("Sending bulk unsubscribe request: topic=").Append(topic);
						tmp.Append("  rid=").Append(rid);
						mApiLogger.logMsg(ApiLogger.DEBUG, tmp.ToString());
					}
				}
				sendSyncRequest(NOF_DELEGATE_SACLET_ID, false, false, sbuf.getByteArray(), 30);
				for(int i = 0; i < tList.Count; i++)
				{
					mSubInfoList.Remove(tList[i]);
				}
				tList.Clear();
				tList = null;
			}
			finally
			{
				sbuf.close();
			}
		}

		/// <summary>
		/// Removes pairs rids[i] with topics[i]; arrays must be non-empty and of equal length.
		/// Payload: type byte 6, count, then topic before rid for each pair.
		/// </summary>
		public void unsubscribe(String[] rids, String[] topics)
		{
			// check client connection
			if(mTcpClient == null || !mTcpClient.Connected)
			{
				throw new SafeTcpLinkApiException("Client not connected.", SafeTcpLinkApiException.SAFEAPI_NOT_CONNECTED);
			}

			// check rid, topic size
			if((rids.Length == 0)||(topics.Length == 0)||(rids.Length != topics.Length))
			{
				throw new SafeTcpLinkApiException("Invalid or mismatch rid or topic size: rid-size="+rids.Length+"  topic-size="+topics.Length);
			}
			List<SubscribeInfo> tList = new List<SubscribeInfo>();
			// check existing subscription
			for(int i = 0; i < rids.Length; i++)
			{
				bool found = false;
				for(int j = 0; j < mSubInfoList.Count; j++)
				{
					SubscribeInfo si = mSubInfoList[j];
					if(si.compare(rids[i], topics[i]))
					{
						tList.Add(si);
						found = true;
						break;
					}
				}
				if(!found)
				{
					throw new TopicNotSubscribedException("Topic not subscribed: topic="+topics[i] + "  rid=" + rids[i]);
				}
			}
			
			SacOutputBuffer sbuf = new SacOutputBuffer();
			try
			{
				sbuf.writeByte(TYPE_MULTIPLE_TOPICS_AND_RIDS_UNSUBSCRIPTION);
				sbuf.writeInt(rids.Length);
				for(int i = 0; i < rids.Length; i++)
				{
					sbuf.writeShortString(topics[i]);
					sbuf.writeShortString(rids[i]);
					if(mApiLogger != null)
					{
						System.Text.StringBuilder tmp = new System.Text.StringBuilder("Sending bulk unsubscribe request: topic=").Append(topics[i]);
						tmp.Append("  rid=").Append(rids[i]);
						mApiLogger.logMsg(ApiLogger.DEBUG, tmp.ToString());
					}
				}
				sendSyncRequest(NOF_DELEGATE_SACLET_ID, false, false, sbuf.getByteArray(), 30);
				for(int i = 0; i < tList.Count; i++)
				{
					mSubInfoList.Remove(tList[i]);
				}
				tList.Clear();
				tList = null;
			}
			finally
			{
				sbuf.close();
			}
		}

		/// <summary>
		/// "ip:port" of the local end from the last successful socket open; cleanup does not reset
		/// it.
		/// </summary>
		public String getLocalAddress()
		{
			return mLocalAddr;
		}

	    /// <summary>
	    /// Post-increment under the lock, so concurrent callers never get the same number;
	    /// QMsgReceiver threads use it too.
	    /// </summary>
	    internal long getSeqno()
		{
			long seqno = 0;
			lock(mMethodLockObj)
			{
				seqno = mMsgSeqno;
				mMsgSeqno++;
			}
			return seqno;
		}

		/// <summary>
		/// Static, so all instances and QMsgReceiver share one logger; null means logging is off,
		/// and every log call checks for it.
		/// </summary>
		private static ApiLogger mApiLogger = null;
		public static ApiLogger getApiLogger()
		{
			return mApiLogger;
		}
	}
}
