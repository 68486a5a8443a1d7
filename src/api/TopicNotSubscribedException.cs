/*
 * Exception type that only passes its message text to the base Exception.
 */
using System;

namespace com.calvidor.safe.tcplink.api
{
    class TopicNotSubscribedException : Exception
    {
        public TopicNotSubscribedException(string strException)
            : base(strException)
        {
        }
    }
}
