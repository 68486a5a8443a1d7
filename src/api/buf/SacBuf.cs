using System;

namespace com.calvidor.safe.tcplink.api.buf
{
    /// <summary>
    /// Declares the type tags and fixed primitive sizes for the SAFE I/O buffer format. The class
    /// itself holds no data.
    /// </summary>
    public class SacBuf
    {
        /// <summary>
        /// 緩衝區陣列中沒有任何資料的標記
        /// </summary>
        protected const byte BUF_TYPE_BYTE_NONE = 0x00;
        /// <summary>
        /// 緩衝區陣列中資料位元組陣列的標記
        /// </summary>
        protected const byte BUF_TYPE_BYTE_ARRAY = 0x01;
        /// <summary>
        /// 緩衝區陣列中資料為 boolean 的標記
        /// </summary>
        protected const byte BUF_TYPE_BOOLEAN = 0x02;
        /// <summary>
        /// 緩衝區陣列中資料為 byte 的標記
        /// </summary>
        protected const byte BUF_TYPE_BYTE = 0x03;
        /// <summary>
        /// 緩衝區陣列中資料為 char 的標記
        /// </summary>
        protected const byte BUF_TYPE_CHAR = 0x04;
        /// <summary>
        /// 緩衝區陣列中資料為 double 的標記
        /// </summary>
        protected const byte BUF_TYPE_DOUBLE = 0x05;
        /// <summary>
        /// 緩衝區陣列中資料為 float 的標記
        /// </summary>
        protected const byte BUF_TYPE_FLOAT = 0x06;
        /// <summary>
        /// 緩衝區陣列中資料為 short 的標記
        /// </summary>
        protected const byte BUF_TYPE_SHORT = 0x07;
        /// <summary>
        /// 緩衝區陣列中資料為 int 的標記
        /// </summary>
        protected const byte BUF_TYPE_INT = 0x08;
        /// <summary>
        /// 緩衝區陣列中資料為 long 的標記
        /// </summary>
        protected const byte BUF_TYPE_LONG = 0x09;
        /// <summary>
        /// 緩衝區陣列中資料為 String（length <= 32767 bytes）的標記
        /// </summary>
        protected const byte BUF_TYPE_SHORT_STR = 0x0A;
        /// <summary>
        /// 緩衝區陣列中資料為 String（length <= 32767 chars）的標記
        /// </summary>
        protected const byte BUF_TYPE_STR = 0x0B;
        /// <summary>
        /// 緩衝區陣列中資料為 String（length > 32767 chars）的標記
        /// </summary>
        protected const byte BUF_TYPE_LONG_STR = 0x0C;
        /// <summary>
        /// 緩衝區陣列中資料為 Bytes（length <= 32767 bytes）的標記
        /// </summary>
        protected const byte BUF_TYPE_SHORT_BYTES = 0x0D;
        /// <summary>
        /// 緩衝區陣列中資料為 Bytes（length > 32767 bytes）的標記
        /// </summary>
        protected const byte BUF_TYPE_INT_BYTES = 0x0E;

        protected const byte BUF_T_UNKNOWN = BUF_TYPE_BYTE_NONE;
        protected const byte BUF_T_BOOLEAN = BUF_TYPE_BOOLEAN;
        protected const byte BUF_T_BYTE = BUF_TYPE_BYTE;
        protected const byte BUF_T_CHAR = BUF_TYPE_CHAR;
        protected const byte BUF_T_DOUBLE = BUF_TYPE_DOUBLE;
        protected const byte BUF_T_FLOAT = BUF_TYPE_FLOAT;
        protected const byte BUF_T_SHORT = BUF_TYPE_SHORT;
        protected const byte BUF_T_INT = BUF_TYPE_INT;
        protected const byte BUF_T_LONG = BUF_TYPE_LONG;
        protected const byte BUF_T_SHORTSTRING = BUF_TYPE_SHORT_STR;
        protected const byte BUF_T_STRING = BUF_TYPE_STR;
        protected const byte BUF_T_LONGSTRING = BUF_TYPE_LONG_STR;
        protected const byte BUF_T_BYTES = BUF_TYPE_SHORT_BYTES;
        protected const byte BUF_T_LONGBYTES = BUF_TYPE_INT_BYTES;

        /// <summary>
        /// 表示 short 整數資料型態長度為 2 個位元組（bytes）的常數
        /// </summary>
        public const int DATA_TYPE_SHORT_LEN = 2;
        /// <summary>
        /// 表示整數（int）資料型態長度為 4 個位元組（bytes）的常數
        /// </summary>
        public const int DATA_TYPE_INT_LEN = 4;
        /// <summary>
        /// 表示長整數（long）資料型態長度為 8 個位元組（bytes）的常數
        /// </summary>
        public const int DATA_TYPE_LONG_LEN = 8;
        /// <summary>
        /// 表示單精度浮點數（float）資料型態長度為 4 個位元組（bytes）的常數
        /// </summary>
        public const int DATA_TYPE_FLOAT_LEN = 4;
        /// <summary>
        /// 表示雙精度浮點數（double）資料型態長度為 8 個位元組（bytes）的常數
        /// </summary>
        public const int DATA_TYPE_DOUBLE_LEN = 8;

        private const string VERSION_STRING = "SAFE I/O Buffer for .NET v.1.0.0";

        /// <summary>
        /// 承裝緩衝區陣列中資料型態標記的敘述陣列
        /// </summary>
        public string[] BUF_TYPE_DESCRIPTION = {
		    "None",		// 0
		    "byte[]",	// 1
		    "boolean",	// 2
		    "byte",		// 3
		    "char",		// 4
		    "double",	// 5
		    "float",	// 6
		    "short",	// 7
		    "int",		// 8
		    "long",		// 9
		    "ShortString",	// 10
		    "String",	// 11
		    "LongString",	// 12
		    "Bytes",	// 13
		    "Bytes"	    // 14
	    };

        public SacBuf()
        {
        }
    }
}
