/*
 * Callback interface whose implementer is handed a QMsg value object.
 */
namespace com.calvidor.safe.tcplink.api
{
    public interface QMsgListener
    {
        void onQMsg(com.calvidor.safe.tcplink.vo.QMsg msg);
    }
}
