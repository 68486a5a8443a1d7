/*
 * Defines the exception type of the link API, which carries an integer reason code besides the
 * message and optional inner exception. Each constructor either sets the code from its argument or
 * leaves it at 0, and callers read it back through getExceptionCode to compare against the
 * constants declared here. The SAFEAPI_ constants are aliases holding the same values as ERR_
 * constants, so either name matches the same code.
 */
using System;
using System.Runtime.Serialization;

namespace com.calvidor.safe.tcplink.api
{
    public class SafeTcpLinkApiException : Exception
    {
        public const int ERR_SAC_EXCEPTION_CODE_BASE = 60000;
        public const int ERR_ALREADY_CONNECTED = 64001;
        public const int ERR_ENCRYPT_MSG_FAILED = 64002;
        public const int ERR_CONNECT_FAILED = 64003;
        public const int ERR_SOCK_WRITE_FAILED = 64004;
        public const int ERR_SOCK_READ_FAILED = 64005;
        public const int ERR_CLIENT_NOT_CONNECTED = 64006;
        public const int ERR_SEND_SUBSCRIBE_REQUEST_FAILED = 64007;
        public const int ERR_CLIENT_REQUEST_TIMEOUT = 64008;
        public const int ERR_TOPIC_ALREADY_SUBSCRIBED = 64009;
        public const int ERR_TOPIC_NOT_SUBSCRIBED = 64010;
        public const int ERR_RECEIVE_RESPONSE_FAILED = 64011;
        public const int ERR_PUSH_MESSAGE_LISTENER_ALREADY_EXIST = 64012;
        public const int ERR_CONNECTION_RESET = 64013;
        public const int ERR_ASYNC_MESSAGE_LISTENER_ALREADY_EXIST = 64014;
        public const int ERR_COMPRESSION_FAILED = 64015;
        public const int ERR_DECOMPRESSION_FAILED = 64016;
        public const int ERR_SYNC_REQUEST_LISTENER_ALREADY_EXIST = 64017;
        public const int ERR_NODE_NOT_REGISTERED = 64018;
        public const int ERR_INVALID_ARGUMENT = 64019;
        public const int ERR_PUSH_MESSAGE_LISTENER_NOT_SET = 64022;
        public const int ERR_INVALID_PRIORITY = 64100;
        public const int ERR_INIT_QMSG_ENCRYPTION_KEY_FAILED = 64101;
        public const int ERR_SERIALIZATION_FAILED = 64200;
        public const int ERR_DESERIALIZATION_FAILED = 64201;
        /// <summary>
        /// Not every code lies in the 64000 range; these three sit in the 63000 range, so a test
        /// for 64000 and above would miss them.
        /// </summary>
        public const int ERR_RECV_QMSG_TIMEOUT = 63101;
        public const int ERR_INVALID_QNAME = 63100;
        public const int ERR_DESTINATION_NODE_NOT_EXISTED = 63012;
        /// <summary>
        /// Each alias compares equal to the ERR_ constant it names, so a switch on the code cannot
        /// list both names as separate case labels.
        /// </summary>
        public const int SAFEAPI_ALREADY_CONNECTED = ERR_ALREADY_CONNECTED;
        public const int SAFEAPI_NOT_CONNECTED = ERR_CLIENT_NOT_CONNECTED;
        public const int SAFEAPI_TIMEOUT = ERR_CLIENT_REQUEST_TIMEOUT;
        public const int SAFEAPI_CONN_RESET = ERR_CONNECTION_RESET;
        public const int SAFEAPI_PUSH_LSR_EXIST = ERR_PUSH_MESSAGE_LISTENER_ALREADY_EXIST;
        public const int SAFEAPI_ASYNC_LSR_EXIST = ERR_ASYNC_MESSAGE_LISTENER_ALREADY_EXIST;
        public const int SAFEAPI_NO_PUSH_LSR = ERR_PUSH_MESSAGE_LISTENER_NOT_SET;
        public const int SAFEAPI_INVALID_PRIORITY = ERR_INVALID_PRIORITY;
        /// <summary>
        /// Stays 0 for every constructor that takes no code, and no declared constant is 0, so a 0
        /// from getExceptionCode means no code was given.
        /// </summary>
        private int mReasonCode = 0;
        public SafeTcpLinkApiException(string errorMessage) : base(errorMessage)
        {
            
        }
        public SafeTcpLinkApiException(string errorMessage, int code)
            : base(errorMessage)
        {
            mReasonCode = code;
        }

        public SafeTcpLinkApiException(string errorMessage, Exception innerExc) : base(errorMessage, innerExc)
        {
        }

        public SafeTcpLinkApiException(string errorMessage, Exception innerExc, int code)
            : base(errorMessage, innerExc)
        {
            mReasonCode = code;
        }

        /// <summary>
        /// Restores only the base Exception state; nothing reads a code from si, so the reason code
        /// stays 0.
        /// </summary>
        protected SafeTcpLinkApiException(SerializationInfo si, StreamingContext sc) : base(si, sc)
        {            
        }

        /// <summary>
        /// Restores the same base state but takes the code from the parameter rather than from the
        /// serialized data.
        /// </summary>
        protected SafeTcpLinkApiException(SerializationInfo si, StreamingContext sc, int code)
            : base(si, sc)
        {
            mReasonCode = code;
        }

        public SafeTcpLinkApiException() : base()
        {

        }

        /// <summary>
        /// Passes no message, so Message falls back to the default text of Exception.
        /// </summary>
        public SafeTcpLinkApiException(int code)
        {
            mReasonCode = code;
        }

        public int getExceptionCode()
        {
            return mReasonCode;
        }

    }
}
