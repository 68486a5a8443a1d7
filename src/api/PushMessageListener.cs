/*
 * Callback that receives a pushed message as a sequence number, topic, rid and raw bytes.
 */
namespace com.calvidor.safe.tcplink.api
{
    public interface PushMessageListener
    {
        void onPushMessage(long seqno, string topic, string rid, byte[] msg);
    }
}
