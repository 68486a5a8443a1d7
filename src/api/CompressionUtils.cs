/*
 * Gzip-compresses a byte array into a new array and inflates gzip data back into one, so the two
 * methods are inverses. Compression logs the before and after lengths at debug level when the API
 * logger is set.
 */
using System.Threading;
using System.Net.Sockets;
using System.IO;
using System.IO.Compression;

namespace com.calvidor.safe.tcplink.api
{
	/// <summary>
	/// A utility class containing compression/uncompression methods
	/// </summary>
	internal class CompressionUtils
	{
		/// <summary> Compress an input buffer </summary>
		public static byte[] compress(byte[] data)
		{
			byte[] compressedBuffer = null;
			
			using (MemoryStream ms = new MemoryStream())
			{
				using (GZipStream cms = new GZipStream(ms, CompressionMode.Compress))
				{
					cms.Write(data, 0, data.Length);
					// Closing flushes the last deflate block and the gzip trailer into ms; ToArray
					// still works on a closed MemoryStream.
					cms.Close();
				}
				compressedBuffer = ms.ToArray();
			}
			
			if (SafeTcpLinkApi.getApiLogger() != null)
			{
				SafeTcpLinkApi.getApiLogger().logMsg(ApiLogger.LOG_LEVEL_DEBUG, "Data compressed: uncompressed-len=" + data.Length + "  compressed-len=" + compressedBuffer.Length);
			}
			return compressedBuffer;
		}

		public static byte[] decompress(byte[] toDecompress)
		{
			byte[] uncompressedBuffer = new byte[256];
			int readLen;

            using (MemoryStream ms = new MemoryStream(toDecompress))
            {
                using (GZipStream dms = new GZipStream(ms, CompressionMode.Decompress))
                {
                    using (MemoryStream output = new MemoryStream())
                    {
                        // Read returns 0 only at the end of the gzip data, so output of any length
                        // is collected; 600 bytes might arrive as 256, 256 and 88.
                        while ((readLen = dms.Read(uncompressedBuffer, 0, uncompressedBuffer.Length)) != 0)
                        {
                            output.Write(uncompressedBuffer, 0, readLen);
                        }
                        return output.ToArray();
                    }
                }
            }
		}
	}
}
