/*
 * Callback interface whose implementer is handed an asynchronous Message.
 */
namespace com.calvidor.safe.tcplink.api
{
    public interface AsyncMessageListener
    {
        void onAsyncMessage(com.calvidor.safe.tcplink.vo.Message msg);
    }
}
