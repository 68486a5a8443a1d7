/*
 * Converts between numbers and fixed-length big-endian byte arrays, right-pads strings and applies
 * a repeating-key XOR to byte arrays. Each integer pair writes the high byte at index 0 and reads
 * it back the same way. The float and double pair reverses BitConverter's bytes to reach that
 * order, so values written by one method are read back by its partner. The methods hold no state,
 * and callers must pass arrays at least as long as the 2, 4 or 8 bytes a method reads.
 */
using System;
using System.Linq;
using System.Text;
namespace com.calvidor.safe.tcplink.api
{
    internal class SafeTcpLinkUtils
    {
        public static int convert2ByteToInt(byte[] len)
        {
            // The high byte comes first: {0x01, 0x02} gives 0x0102 = 258, and masking with 0xff
            // keeps each byte unsigned, so the result lies between 0 and 65535.
            return ((len[0] & 0xff) << 8) | (len[1] & 0xff);      
        }

        /// <summary>
        /// Keeps only the low 16 bits, high byte first: 258 gives {0x01, 0x02}, and 65537 gives
        /// {0x00, 0x01}.
        /// </summary>
        public static byte[] convertIntTo2Byte(int len)
        {
            byte[] cLen = new byte[2];

            for (int i = 0; i < 2; i++)
            {
                //由于java采用大字节序，即高位存放在低地址中，所以此处赋值要反过来
                cLen[1 - i] = (byte)(len >> (i * 8));
            }
            return cLen;
        }

        public static Int64 convert4ByteToLong(byte[] seqno)
        {
            // Only the first byte is widened to long before its shift, so {0xFF, 0xFF, 0xFF, 0xFF}
            // gives 4294967295 rather than -1; the result lies between 0 and 2^32-1.
            return ((long)(seqno[0] & 0xff) << 24) | ((seqno[1] & 0xff) << 16) | ((seqno[2] & 0xff) << 8) | (seqno[3] & 0xff);
        }

        /// <summary>
        /// Writes the low 32 bits only, so 4294967295 and -1 both give four 0xFF bytes.
        /// </summary>
        public static byte[] convertLongTo4Byte(long seqno)
        {
            byte[] cSeqNo = new byte[4];
            for (int i = 0; i < 4; i++)
            {
                //由于java采用大字节序，即高位存放在低地址中，所以此处赋值要反过来
                cSeqNo[3 - i] = (byte)(seqno >> (i * 8));
            }
            return cSeqNo;
        }

        public static byte[] convertLongTo8Byte(long seqno)
        {
            byte[] seqArray = new byte[8];
            for (int i = 0; i < 8; i++)
            {
                //由于java采用大字节序，即高位存放在低地址中，所以此处赋值要反过来
                seqArray[7 - i] = (byte)(seqno >> (i * 8));
            }
            return seqArray;
        }


        /// <summary>
        /// Each pass shifts the value left 8 bits, which leaves the low byte zero, so the XOR acts
        /// as an OR that appends the next byte. {0,0,0,0,0,0,0x01,0x00} gives 256, and a first byte
        /// of 0x80 or more gives a negative value.
        /// </summary>
        public static Int64 convert8ByteToLong(byte[] num)
        {
            Int64 high = 0;
            for (int i = 0; i < 8; i++)
            {
                high <<= 8;
                high ^= num[i] & 0xff;
            }
            return high;
        }

        /// <summary>
        /// Pads on the right only: ("ab", '0', 4) gives "ab00". A null string is returned as null,
        /// and a string of len characters or more comes back unchanged and is never cut.
        /// </summary>
        public static string padding(string str, char c, int len)
        {
            if (str == null) return str;
            if (str.Length < len)
            {
                StringBuilder sb = new StringBuilder(len);
                sb.Append(str);
                for (int i = 0; i < (len - str.Length); i++)
                {
                    sb.Append(c);
                }
                return sb.ToString();
            }
            else
            {
                return str;
            }
            
        }


        /// <summary>
        /// enDecrypt with key
        /// </summary>
        internal static byte[] enDecryptData(byte[] data, byte[] key)
        {
            // The key repeats from its start because j wraps to 0 after the last key byte. XORing
            // the output again with the same key restores the input, so one method serves both
            // directions. The input array is left unchanged, and an empty key throws on the first
            // data byte.
            int i, j;
            int len = key.Length;
            byte[] temp = new byte[data.Length];

            j = 0;
            for (i = 0; i < data.Length; i++)
            {
                temp[i] = (byte)(data[i] ^ key[j]);
                j++;
                j %= len;
            }
            return temp;
        }

        public static byte[] convertFloatTo4Byte(float value){
            // BitConverter gives bytes in host order; reversing them yields big-endian order on a
            // little-endian host, matching the integer converters.
            byte[] hostOrder = BitConverter.GetBytes(value);
            byte[] bigEndian = new byte[hostOrder.Length];
            for (int i = 0; i < hostOrder.Length; i++)
            {
                bigEndian[i] = hostOrder[hostOrder.Length - 1 - i];
            }
           return bigEndian;
        }

        public static byte[] convertDoubleTo8Byte(double value)
        {
            byte[] hostOrder = BitConverter.GetBytes(value);
            byte[] bigEndian = new byte[hostOrder.Length];
            for (int i = 0; i < hostOrder.Length; i++)
            {
                bigEndian[i] = hostOrder[hostOrder.Length - 1 - i];
            }
            return bigEndian;
        }

        public static Double convert8ByteToDouble(byte[] v)
        {
            // Reverses all of v and then reads 8 bytes from index 0, so v should be exactly the 8
            // bytes from convertDoubleTo8Byte. With a 10-byte array the first two bytes are
            // dropped, and an array shorter than 8 throws.
            byte[] hostOrder = new byte[v.Length];
            for (int i = 0; i < hostOrder.Length; i++)
            {
                hostOrder[i] = v[hostOrder.Length - 1 - i];
            }
           return BitConverter.ToDouble(hostOrder, 0);

        }

        public static float convert4ByteToFloat(byte[] v)
        {
            // Applies the same reversal to a float and reads the first 4 reversed bytes.
            byte[] hostOrder = new byte[v.Length];
            for (int i = 0; i < hostOrder.Length; i++)
            {
                hostOrder[i] = v[hostOrder.Length - 1 - i];
            }
            return BitConverter.ToSingle(hostOrder, 0);

        }
    }
}
