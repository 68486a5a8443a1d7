namespace com.calvidor.safe.tcplink.api
{
    /// <summary>
    /// Message type numbers used by the queue value objects and the async message handler.
    /// </summary>
    public class TcpLinkConstants
    {
        public enum MessageType
        {
            MSG_QUEUE_SEND = 31,
            MSG_QUEUE_GETOK = 33,
            MSG_QUEUE_PEEK_OK = 36,
            MSG_QUEUE_LISTENER = 39,
            MSG_ASYNC_EXIT = 61
        }
    }
}
