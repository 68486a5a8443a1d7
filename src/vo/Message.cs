/*
 * Message contract: a readable sequence number plus a byte payload that can be replaced.
 */
namespace com.calvidor.safe.tcplink.vo
{
    public interface Message
    {
        long getSeqno();
        byte[] getMessage();
        void setMessage(byte[] msg);
    }
}
