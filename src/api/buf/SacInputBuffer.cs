/*
 * Reads values back out of a tagged binary byte array, such as one produced by
 * SacOutputBuffer.getByteArray. Each typed read first consumes one tag byte and checks it against
 * the expected BUF_T_ constant inherited from SacBuf. On a mismatch it throws an IOException;
 * otherwise it decodes the payload, with fixed-width numbers converted through SafeTcpLinkUtils.
 * Values must therefore be read in the same order and with the same types they were written. mark
 * and reset move a saved position, close disables typed reads, and toString renders the whole
 * array regardless of the read position.
 */
using System;
using System.IO;

namespace com.calvidor.safe.tcplink.api.buf
{

	
	
	public class SacInputBuffer:SacBuf
	{
		
		/// <summary>
		/// The stream and reader wrap mDataBuf and share one position that every read advances.
		/// </summary>
		private MemoryStream mMemStream = null;
		private BinaryReader mBinReader = null;
		private bool mIsClosed = false;
		/// <summary>
		/// The original array is kept so that available and toString still work from it; close does
		/// not clear it.
		/// </summary>
		private byte[] mDataBuf = null;
		/// <summary>
		/// The stream position that reset returns to; it starts at 0, so reset before any mark
		/// rewinds to the start.
		/// </summary>
		private long mMark = 0L;
		
		
		
		public SacInputBuffer(byte[] buf)
		{
			this.mDataBuf = buf;
			this.mMemStream = new MemoryStream(buf);
			this.mBinReader = new BinaryReader(mMemStream);
		}
		
		/// <summary>
		/// Used by the length-prefixed reads after callers have handled the -1 null marker. Any
		/// other negative length throws, and the count is clamped to the bytes left, so a length of
		/// 10 with 4 bytes remaining returns a 4-byte array instead of reading past the end.
		/// </summary>
		private static byte[] readCounted(BinaryReader reader, int len)
		{
			if (len < 0)
				throw new System.IO.IOException("Invalid data length read: length=" + len);
			long remaining = reader.BaseStream.Length - reader.BaseStream.Position;
			return reader.ReadBytes((int) Math.Min(len, Math.Max(0L, remaining)));
		}
		
		
		
		
		public bool readBoolean()
		{
			if (mIsClosed)
			{
				throw new System.IO.IOException("SacInputBuffer already closed.");
			}
			int b = mBinReader.ReadByte();
			// The message indexes BUF_TYPE_DESCRIPTION with the tag actually read, so it names
			// what the stream holds, not what was expected.
			if (b != BUF_T_BOOLEAN)
				throw new System.IO.IOException("Inconsistent data type read: type=" + BUF_TYPE_DESCRIPTION[b]);
			return mBinReader.ReadBoolean();
		}
		
		
		
		public byte readByte()
		{
			if (mIsClosed)
			{
				throw new System.IO.IOException("SacInputBuffer already closed.");
			}
			int b = mBinReader.ReadByte();
			if (b != BUF_T_BYTE)
				throw new System.IO.IOException("Inconsistent data type read: type=" + BUF_TYPE_DESCRIPTION[b]);
			return mBinReader.ReadByte();
		}
		
		
		
		/// <summary>
		/// Always throws, so char values cannot be read, even though toString can still render a
		/// BUF_T_CHAR entry.
		/// </summary>
		public char readChar()
		{
			throw new System.IO.IOException("readChar() not supported. Please use readByte() instead");
		}
		
		
		
		public double readDouble()
		{
			if (mIsClosed)
			{
				throw new System.IO.IOException("SacInputBuffer already closed.");
			}
			int b = mBinReader.ReadByte();
			if (b != BUF_T_DOUBLE)
				throw new System.IO.IOException("Inconsistent data type read: type=" + BUF_TYPE_DESCRIPTION[b]);
			// The 8 raw bytes are decoded by SafeTcpLinkUtils rather than BinaryReader.ReadDouble,
			// matching the encoder used by SacOutputBuffer.writeDouble.
			byte[] c = mBinReader.ReadBytes(8);
			return SafeTcpLinkUtils.convert8ByteToDouble(c);
		}
		
		
		
		public float readFloat()
		{
			if (mIsClosed)
			{
				throw new System.IO.IOException("SacInputBuffer already closed.");
			}
			int b = mBinReader.ReadByte();
			if (b != BUF_T_FLOAT)
				throw new System.IO.IOException("Inconsistent data type read: type=" + BUF_TYPE_DESCRIPTION[b]);
			byte[] c = mBinReader.ReadBytes(4);
			return SafeTcpLinkUtils.convert4ByteToFloat(c);
		}
		
		
		
		public short readShort()
		{
			if (mIsClosed)
			{
				throw new System.IO.IOException("SacInputBuffer already closed.");
			}
			int b = mBinReader.ReadByte();
			if (b != BUF_T_SHORT)
				throw new System.IO.IOException("Inconsistent data type read: type=" + BUF_TYPE_DESCRIPTION[b]);
			byte[] c = mBinReader.ReadBytes(2);
			// The helper's int result is narrowed to short, keeping only the low 16 bits.
			return (short) SafeTcpLinkUtils.convert2ByteToInt(c);
		}
		
		
		
		public int readInt()
		{
			if (mIsClosed)
			{
				throw new System.IO.IOException("SacInputBuffer already closed.");
			}
			int b = mBinReader.ReadByte();
			if (b != BUF_T_INT)
				throw new System.IO.IOException("Inconsistent data type read: type=" + BUF_TYPE_DESCRIPTION[b]);
			byte[] c = mBinReader.ReadBytes(4);
			// The 4 bytes decode to a long and are cast to int, matching writeInt, which encodes
			// through convertLongTo4Byte.
			return (int) SafeTcpLinkUtils.convert4ByteToLong(c);
		}
		
		
		
		public long readLong()
		{
			if (mIsClosed)
			{
				throw new System.IO.IOException("SacInputBuffer already closed.");
			}
			int b = mBinReader.ReadByte();
			if (b != BUF_T_LONG)
				throw new System.IO.IOException("Inconsistent data type read: type=" + BUF_TYPE_DESCRIPTION[b]);
			byte[] c = mBinReader.ReadBytes(8);
			return SafeTcpLinkUtils.convert8ByteToLong(c);
		}
		
		
		
		
		/// <summary>
		/// Reads and discards n raw bytes without checking tags or the closed flag; the return
		/// value is n as passed.
		/// </summary>
		public int skipBytes(int n)
		{
			mBinReader.ReadBytes(n);
			return n;
		}
		
		/// <summary>
		/// Moves the read position back to the last mark, so the values after it can be read again.
		/// </summary>
		public void  reset()
		{
			mBinReader.BaseStream.Position = mMark;
		}
		
		public void  mark()
		{
			mMark = mBinReader.BaseStream.Position;
		}

		/// <summary>
		/// Counts the bytes not yet consumed against the original array; a closed buffer reports 0.
		/// </summary>
		public long available()
		{
			if (mIsClosed)
				return 0;
            
			return (mDataBuf.Length - mBinReader.BaseStream.Position);
        }
		
		
		/// <summary>
		/// Calling this twice is harmless. Once the flag is set, every typed read throws
		/// IOException before touching the reader, which is why the reader can be nulled.
		/// IOExceptions from closing the in-memory streams are ignored.
		/// </summary>
		public void close()
		{
			if (mIsClosed)
			    return ;
            
			mIsClosed = true;
			try
			{
				mMemStream.Close();
				mBinReader.Close();
			}
			catch (System.IO.IOException)
			{}
			mBinReader = null;
		}
		
		public string readShortString()
		{
			if (mIsClosed)
			{
				throw new System.IO.IOException("SacInputBuffer already closed.");
			}
            
			int b = mBinReader.ReadByte();
			if (b != BUF_T_SHORTSTRING)
				throw new System.IO.IOException("Inconsistent data type read: type=" + BUF_TYPE_DESCRIPTION[b]);
            
			// The length is one unsigned byte from 0 to 255. 255 is reserved for null and 0 for
			// the empty string, so at most 254 bytes of UTF-8 follow.
			int l = mBinReader.ReadByte();
			if (l == 255)
				return null;
			if (l == 0)
				return "";
            
			byte[] c = mBinReader.ReadBytes(l);
			return System.Text.Encoding.UTF8.GetString(c);
		}
		
		
		public string readString()
		{
			if (mIsClosed)
			{
				throw new System.IO.IOException("SacInputBuffer already closed.");
			}   
			int b = mBinReader.ReadByte();
			if (b != BUF_T_STRING)
				throw new System.IO.IOException("Inconsistent data type read: type=" + BUF_TYPE_DESCRIPTION[b]);
            
			byte[] c1 = mBinReader.ReadBytes(2);
			// The 2-byte length is cast to short, making it signed, so the -1 written by
			// writeString for null comes back as -1 rather than 65535.
			int l = (short) SafeTcpLinkUtils.convert2ByteToInt(c1);
			if (l == -1)
			{
				return null;
			}
			if (l == 0)
				return "";
            
			byte[] c = readCounted(mBinReader, l);
			return System.Text.Encoding.UTF8.GetString(c);
		}
		
		
		public string readLongString()
		{
			if (mIsClosed)
			{
				throw new System.IO.IOException("SacInputBuffer already closed.");
			}
			int b = mBinReader.ReadByte();
			if (b != BUF_T_LONGSTRING)
				throw new System.IO.IOException("Inconsistent data type read: type=" + BUF_TYPE_DESCRIPTION[b]);
            
			byte[] c1 = mBinReader.ReadBytes(4);
			// The length is 4 bytes; -1 means null and 0 means the empty string.
			int l = (int) SafeTcpLinkUtils.convert4ByteToLong(c1);
			if (l == -1)
			{
				return null;
			}
			if (l == 0)
				return "";
            
			byte[] c = readCounted(mBinReader, l);
			return System.Text.Encoding.UTF8.GetString(c);
		}
		
		
		
		/// <summary>
		/// Accepts whichever of the three string forms writeAutoString chose, reading the tag first
		/// and then a 1-, 2- or 4-byte length to match.
		/// </summary>
		public string readAutoString()
		{
			if (mIsClosed)
			{
				throw new System.IO.IOException("SacInputBuffer already closed.");
			}
			int b = mBinReader.ReadByte();
			if (b != BUF_T_SHORTSTRING && b != BUF_T_STRING && b != BUF_T_LONGSTRING)
				throw new System.IO.IOException("Inconsistent data type read: type=" + BUF_TYPE_DESCRIPTION[b]);
			
			int l = 0;
			if (b == BUF_T_SHORTSTRING)
			{
				l = mBinReader.ReadByte();
				// Only the short form uses 255 for null; its other lengths stay within 0 to 254,
				// so they never hit the shared -1 check below.
				if (l == 255)
					return null;
			}
			else if (b == BUF_T_STRING)
			{
				byte[] c1 = mBinReader.ReadBytes(2);
				l = (short) SafeTcpLinkUtils.convert2ByteToInt(c1);
			}
			else if (b == BUF_T_LONGSTRING)
			{
				byte[] c1 = mBinReader.ReadBytes(4);
				l = (int) SafeTcpLinkUtils.convert4ByteToLong(c1);
			}
			// For the 2-byte and 4-byte forms, -1 marks null.
			if (l == -1)
				return null;
			if (l == 0)
				return "";
            
			byte[] c = readCounted(mBinReader, l);
			return System.Text.Encoding.UTF8.GetString(c);
		}
		
		
		/// <summary>
		/// Reads either a BUF_T_BYTES entry with a signed 2-byte length or a BUF_T_LONGBYTES entry
		/// with a 4-byte length, as writeBytes chooses by size.
		/// </summary>
		public byte[] readBytes()
		{
			if (mIsClosed)
			{
				throw new System.IO.IOException("SacInputBuffer already closed.");
			}
			int b = mBinReader.ReadByte();
			if (b != BUF_T_BYTES && b != BUF_T_LONGBYTES)
				throw new System.IO.IOException("Inconsistent data type read: type=" + BUF_TYPE_DESCRIPTION[b]);
            
			byte[] c = null;

			int len = -1;
			if (BUF_T_BYTES == b)
			{
				byte[] c1 = mBinReader.ReadBytes(2);
				len = (short) SafeTcpLinkUtils.convert2ByteToInt(c1);
			}
			else
			{
				byte[] c1 = mBinReader.ReadBytes(4);
				len = (int) SafeTcpLinkUtils.convert4ByteToLong(c1);
			}
			// Only -1 means null. A length of 0 is not special-cased, and readCounted then returns
			// an empty array, so null and empty arrays stay distinct.
			if (len == -1)
				return null;
			c = readCounted(mBinReader, len);
			return c;
		}
		
		
		
		/// <summary>
		/// Builds a debug dump by parsing mDataBuf from the start with its own reader, so the
		/// current position, a mark and close do not affect it. Each entry renders as
		/// [description:value], with entries separated by spaces. For example, an int 5 followed by
		/// a short string "ab" gives "[X:5] [Y:ab]", where X and Y are the descriptions for those
		/// tags.
		/// </summary>
		public string toString()
		{
			if (this.mDataBuf.Length == 0)
				return "";
            
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			System.IO.MemoryStream dumpStream = new System.IO.MemoryStream(this.mDataBuf);
			System.IO.BinaryReader bcr = new System.IO.BinaryReader(dumpStream);

			int type = -1;
			int c = 1;
			int i1 = 0;
			byte[] ba1 = null;
			try
			{
				while (true)
				{
					try
					{
						// c counts entries so that the space goes only between them, not before
						// the first.
						if (c > 1)
						{
							sb.Append(" ");
						}
						type = bcr.ReadByte();
						sb.Append('[').Append(BUF_TYPE_DESCRIPTION[type]).Append(':');
						
						switch (type)
						{	
							// An unknown tag aborts the dump through the generic catch below.
							case BUF_T_UNKNOWN: 
								throw new System.Exception("Data type not supported: type=" + BUF_TYPE_DESCRIPTION[type]);
							case BUF_T_BOOLEAN: 
								sb.Append(bcr.ReadBoolean());
								break;
							
							case BUF_T_BYTE: 
                                sb.Append(bcr.ReadByte());
								break;
							
							case BUF_T_CHAR: 
                                sb.Append(bcr.ReadChar());
								break;
							
							case BUF_T_DOUBLE: 
                                byte[] ba = bcr.ReadBytes(8);
								sb.Append(SafeTcpLinkUtils.convert8ByteToDouble(ba));
								break;
							
							case BUF_T_FLOAT: 
                                byte[] ba4 = bcr.ReadBytes(4);
								sb.Append(SafeTcpLinkUtils.convert4ByteToFloat(ba4));
								break;
							
							case BUF_T_SHORT: 
                                byte[] baShort = bcr.ReadBytes(2);
								sb.Append(SafeTcpLinkUtils.convert2ByteToInt(baShort));
								break;
							
							case BUF_T_INT: 
                                 byte[] baInt = bcr.ReadBytes(4);
								 sb.Append((int) SafeTcpLinkUtils.convert4ByteToLong(baInt));
								break;
							
							case BUF_T_LONG: 
                                byte[] baLong = bcr.ReadBytes(8);
								sb.Append(SafeTcpLinkUtils.convert8ByteToLong(baLong));
								break;
							
							case BUF_T_SHORTSTRING: 
								i1 = bcr.ReadByte();
								if (i1 == 0)
								{
									sb.Append("");
								}
								else if (i1 == 255)
								{
									// A null marker prints as the text null, while an empty value
									// prints nothing after the colon.
									sb.Append("null");
								}
								else
								{
									ba1 = bcr.ReadBytes(i1);
									sb.Append(System.Text.Encoding.UTF8.GetString(ba1));
								}
								break;
							
							case BUF_T_STRING: 
							// Byte arrays share the string layout of tag, 2-byte length and
							// payload, and are shown as UTF-8 text.
							case BUF_T_BYTES: 
								byte[] baLen2 = bcr.ReadBytes(2);
								i1 = (short) SafeTcpLinkUtils.convert2ByteToInt(baLen2);
								if (i1 == 0)
								{
									sb.Append("");
								}
								else if (i1 == -1)
								{
									sb.Append("null");
								}
								else
								{
									ba1 = readCounted(bcr, i1);
									sb.Append(System.Text.Encoding.UTF8.GetString(ba1));
								}
								break;
							
							case BUF_T_LONGSTRING: 
							case BUF_T_LONGBYTES: 
								byte[] baLen4 = bcr.ReadBytes(4);
								i1 = (int) SafeTcpLinkUtils.convert4ByteToLong(baLen4);
								if (i1 == 0)
								{
									sb.Append("");
								}
								else if (i1 == -1)
								{
									sb.Append("null");
								}
								else
								{
									ba1 = readCounted(bcr, i1);
									sb.Append(System.Text.Encoding.UTF8.GetString(ba1));
								}
								break;
							}

						sb.Append(']');
						c++;
					}
					catch (System.IO.EndOfStreamException)
					{
						// end of file
						break;
					}
					catch (System.Exception ioe)
					{
						// Running out of bytes ends the loop normally in the catch above. Any
						// other failure, such as the unknown-tag case or a negative length,
						// replaces the partial dump with the full exception text.
						sb = new System.Text.StringBuilder("Exception raised: msg=" + ioe.ToString());
						break;
					}
				}
			}
			finally
			{
				try
				{
					dumpStream.Close();
					bcr.Close();
				}
				catch (System.IO.IOException)
				{}
			}
			return sb.ToString();
		}
	}
}
