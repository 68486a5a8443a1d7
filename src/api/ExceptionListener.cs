/*
 * Callback interface through which an implementer is handed a System.Exception.
 */
using System;

namespace com.calvidor.safe.tcplink.api
{
    public interface ExceptionListener
    {
        void onException(System.Exception e);
    }
}
