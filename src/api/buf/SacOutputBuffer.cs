/*
 * Builds a tagged binary byte array in memory. Each write method emits a BUF_T_ tag inherited from
 * SacBuf followed by the value's bytes, with numbers encoded through SafeTcpLinkUtils. Strings are
 * stored as UTF-8 behind a length prefix whose width the method or the data size selects. The
 * result is taken with getByteArray and read back by SacInputBuffer in the same order and types.
 * mark snapshots the contents, reset rebuilds the stream from that snapshot, and close makes later
 * writes and getByteArray throw and size return 0.
 */
using System;
using System.IO;

namespace com.calvidor.safe.tcplink.api.buf
{
	public class SacOutputBuffer:SacBuf
	{
		
		private System.IO.MemoryStream mMemStream = null;
		private System.IO.BinaryWriter mBinWriter = null;
		private bool mIsClosed = false;
        
		/// <summary>
		/// A copy of the contents taken by mark. It is never cleared, so reset can return to the
		/// same point repeatedly.
		/// </summary>
		private byte[] mMarkBytes = null;

		
		
		public SacOutputBuffer()
		{
			mMemStream = new System.IO.MemoryStream();
			mBinWriter = new System.IO.BinaryWriter(mMemStream);
		}
		
		
		
		
		public void writeBoolean(bool v)
		{
			if (mIsClosed)
			{
				throw new System.IO.IOException("SacOutputBuffer already closed.");
			}
			mBinWriter.Write(BUF_T_BOOLEAN);
			mBinWriter.Write(v);
		}
		
		
		
		
		/// <summary>
		/// Only the low 8 bits of v are written, so 300 is stored as 44 and -1 as 255.
		/// </summary>
		public void writeByte(int v)
		{
			if (mIsClosed)
			{
				throw new System.IO.IOException("SacOutputBuffer already closed.");
			}
			mBinWriter.Write(BUF_T_BYTE);
			mBinWriter.Write((byte) v);
		}
		
		
		
		
		public void writeChar(char v)
		{
			// Always throws; char values are not part of the writable format.
			throw new System.IO.IOException("writeChar() not supported. Please use writeByte() instead");
		}
		
		
		
		public void writeDouble(double v)
		{
			if (mIsClosed)
			{
				throw new System.IO.IOException("SacOutputBuffer already closed.");
			}
			mBinWriter.Write(BUF_T_DOUBLE);
			// The double goes through SafeTcpLinkUtils as 8 bytes rather than BinaryWriter's own
			// encoding, matching the decoder in readDouble.
			mBinWriter.Write(SafeTcpLinkUtils.convertDoubleTo8Byte(v));
		}
		
		
		
		public void writeFloat(float f)
		{
			if (mIsClosed)
			{
				throw new System.IO.IOException("SacOutputBuffer already closed.");
			}
			mBinWriter.Write(BUF_T_FLOAT);
			mBinWriter.Write(SafeTcpLinkUtils.convertFloatTo4Byte(f));
		}
		
		
		
		public void writeShort(short v)
		{
			if (mIsClosed)
			{
				throw new System.IO.IOException("SacOutputBuffer already closed.");
			}
			mBinWriter.Write(BUF_T_SHORT);
			// The short is widened to int for the 2-byte helper; readShort narrows it back.
			mBinWriter.Write(SafeTcpLinkUtils.convertIntTo2Byte(v));
		}
		
		
		
		public void writeInt(int v)
		{
			if (mIsClosed)
			{
				throw new System.IO.IOException("SacOutputBuffer already closed.");
			}
			mBinWriter.Write(BUF_T_INT);
			// The int is written through the 4-byte long helper; readInt decodes it with
			// convert4ByteToLong and casts it back to int.
			mBinWriter.Write(SafeTcpLinkUtils.convertLongTo4Byte(v));
		}
		
		
		public void writeLong(long v)
		{
			if (mIsClosed)
			{
				throw new System.IO.IOException("SacOutputBuffer already closed.");
			}
			mBinWriter.Write(BUF_T_LONG);
			mBinWriter.Write(SafeTcpLinkUtils.convertLongTo8Byte(v));
		}
		
		
		
		/// <summary>
		/// Calling this twice is harmless, and IOExceptions from closing are ignored. After close,
		/// getByteArray throws, so take the bytes before closing.
		/// </summary>
		public void close()
		{
			if (mIsClosed)
				return ;
            
			mIsClosed = true;
			try
			{
				mMemStream.Close();
				mBinWriter.Close();
			}
			catch (System.IO.IOException)
			{}
			mMemStream = null;
			mBinWriter = null;
		}
		
		public void writeShortString(string v)
		{
			if (mIsClosed)
			{
				throw new System.IO.IOException("SacOutputBuffer already closed.");
			}
			mBinWriter.Write(BUF_T_SHORTSTRING);
			// Null and empty strings use the reserved length bytes 255 and 0, matching
			// readShortString.
			if (v == null)
			{
				mBinWriter.Write((byte) 255);
			}
			else if (v.Length == 0)
			{
				mBinWriter.Write((byte) 0);
			}
			else
			{
				byte[] ba = System.Text.Encoding.UTF8.GetBytes(v);
				// The limit counts UTF-8 bytes, not characters: 64 characters such as é take two
				// bytes each, making 128 bytes, and throw.
				if (ba.Length > 127)
				{
					throw new System.IO.IOException("String bytes length longer than 127 bytes.");
				}
				mBinWriter.Write((byte) ba.Length);
				mBinWriter.Write(ba);
			}
		}
        
		public void writeString(string v)
		{
			if (mIsClosed)
			{
				throw new System.IO.IOException("SacOutputBuffer already closed.");
			}
			mBinWriter.Write(BUF_T_STRING);
			if (v == null)
			{
				// Null is written as a length of -1 in the 2-byte form, which readString reads
				// back as a signed short.
				byte[] ba1 = SafeTcpLinkUtils.convertIntTo2Byte(-1);
				mBinWriter.Write(ba1);
			}
			else if (v.Length == 0)
			{
				// BinaryWriter writes two zero bytes here, which decode as length 0 with no
				// payload following.
				mBinWriter.Write((short) 0);
			}
			else
			{
				byte[] ba = System.Text.Encoding.UTF8.GetBytes(v);
				// 32767 is the largest positive value of the signed 2-byte length that the reader
				// uses.
				if (ba.Length > 32767)
				{
					throw new System.IO.IOException("String bytes length longer than 32767 bytes.");
				}
				byte[] ba2 = SafeTcpLinkUtils.convertIntTo2Byte(ba.Length);
				mBinWriter.Write(ba2);
				mBinWriter.Write(ba);
			}
		}
		
		
		public void writeLongString(string v)
		{
			if (mIsClosed)
			{
				throw new System.IO.IOException("SacOutputBuffer already closed.");
			}
			mBinWriter.Write(BUF_T_LONGSTRING);
			if (v == null)
			{
				// Null is a 4-byte length of -1; an empty string is four zero bytes from
				// BinaryWriter.Write(int).
				byte[] ba = SafeTcpLinkUtils.convertLongTo4Byte(-1L);
				mBinWriter.Write(ba);
			}
			else if (v.Length == 0)
			{
				mBinWriter.Write((int) 0);
			}
			else
			{
				byte[] ba1 = System.Text.Encoding.UTF8.GetBytes(v);
				if (ba1.Length > System.Int32.MaxValue)
				{
					throw new System.IO.IOException("String bytes length longer than 2147483647 bytes.");
				}
				byte[] ba2 = SafeTcpLinkUtils.convertLongTo4Byte(ba1.Length);
				mBinWriter.Write(ba2);
				mBinWriter.Write(ba1);
			}
		}
		
		
		/// <summary>
		/// Picks the narrowest string form for the UTF-8 size, so a reader that does not know the
		/// size should use readAutoString.
		/// </summary>
		public void writeAutoString(string v)
		{
			if (mIsClosed)
			{
				throw new System.IO.IOException("SacOutputBuffer already closed.");
			}
            
			if (v == null)
			{
				mBinWriter.Write(BUF_T_SHORTSTRING);
				mBinWriter.Write((byte) 255);
			}
			else if (v.Length == 0)
			{
				mBinWriter.Write(BUF_T_SHORTSTRING);
				mBinWriter.Write((byte) 0);
			}
			else
			{
				byte[] ba = System.Text.Encoding.UTF8.GetBytes(v);
				var ll = ba.Length;
				// 0 to 126 bytes use the 1-byte length, 127 to 32766 bytes the 2-byte length, and
				// 32767 or more the 4-byte length. For example, a 200-byte string is written as
				// BUF_T_STRING, a 2-byte length of 200, then the 200 bytes.
				if (ll < 127)
				{
					mBinWriter.Write(BUF_T_SHORTSTRING);
					mBinWriter.Write((byte) ll);
				}
				else if (ll < 32767)
				{
					mBinWriter.Write(BUF_T_STRING);
					mBinWriter.Write(SafeTcpLinkUtils.convertIntTo2Byte(ll));
				}
				else
				{
					mBinWriter.Write(BUF_T_LONGSTRING);
					mBinWriter.Write(SafeTcpLinkUtils.convertLongTo4Byte(ll));
				}
				mBinWriter.Write(ba);
			}
		}
		
		
		/// <summary>
		/// Returns a copy of everything written so far; the buffer stays open for further writes.
		/// </summary>
		public byte[] getByteArray()
		{
			if (mIsClosed)
			{
				throw new System.IO.IOException("SacOutputBuffer already closed.");
			}
            
			return mMemStream.ToArray();
		}
		
		public int size()
		{
			if (mIsClosed)
			{
				return 0;
			}
            
			return (int) mMemStream.Length;
		}
		
		/// <summary>
		/// Chooses the form by size. Null gives BUF_T_BYTES with length -1, arrays up to 32767
		/// bytes get a 2-byte length, and longer arrays get BUF_T_LONGBYTES with a 4-byte length.
		/// An empty array is written as length 0 with no payload, which readBytes returns as an
		/// empty array, not null.
		/// </summary>
		public void writeBytes(byte[] b)
		{
			if (mIsClosed)
			{
				throw new System.IO.IOException("SacOutputBuffer already closed.");
			}
			if (b == null)
			{
				byte[] ba1 = SafeTcpLinkUtils.convertIntTo2Byte(-1);
				mBinWriter.Write(BUF_T_BYTES);
				mBinWriter.Write(ba1);
			}
			else
			{
				var ll = b.Length;
				if (ll > 32767)
				{
					mBinWriter.Write(BUF_T_LONGBYTES);
					mBinWriter.Write(SafeTcpLinkUtils.convertLongTo4Byte(ll));
				}
				else
				{
					mBinWriter.Write(BUF_T_BYTES);
					mBinWriter.Write(SafeTcpLinkUtils.convertIntTo2Byte(ll));
				}
				mBinWriter.Write(b);
			}
		}
		
		
		
		/// <summary>
		/// Uses the same dump format as SacInputBuffer.toString, built from a copy of the current
		/// contents so writing can continue; a closed buffer yields an empty string.
		/// </summary>
		public string toString()
		{
			byte[] b = mIsClosed ? new byte[0] : mMemStream.ToArray();
			if (b.Length == 0)
				return "";
            
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			System.IO.MemoryStream dumpStream = new System.IO.MemoryStream(b);
			System.IO.BinaryReader bcr = new System.IO.BinaryReader(dumpStream);

			int type = -1;
			int ii = 1;
			int i1 = 0;
			byte[] ba1 = null;
			try
			{
				while (true)
				{
					try
					{
						if (ii > 1)
						{
							sb.Append(" ");
						}
						type = bcr.ReadByte();
						sb.Append('[').Append(BUF_TYPE_DESCRIPTION[type]).Append(':');
						switch (type)
						{	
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
									sb.Append("null");
								}
								else
								{
									ba1 = bcr.ReadBytes(i1);
									sb.Append(System.Text.Encoding.UTF8.GetString(ba1));
								}
								break;
							
							case BUF_T_STRING: 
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
									ba1 = bcr.ReadBytes(i1);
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
									ba1 = bcr.ReadBytes(i1);
									sb.Append(System.Text.Encoding.UTF8.GetString(ba1));
								}
								break;
							}
						sb.Append(']');
						ii++;
					}
					catch (System.IO.EndOfStreamException)
					{
						// end of file
						break;
					}
					catch (System.Exception e2)
					{
						// Unlike SacInputBuffer.toString, only the exception's Message is kept,
						// not its full ToString text.
						sb = new System.Text.StringBuilder("Exception raised: msg=" + e2.Message);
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
		
		
		
		public void mark()
		{
			if (mIsClosed)
			{
				throw new System.IO.IOException("SacOutputBuffer already closed.");
			}
			// The snapshot is a full copy, so its cost grows with the number of bytes written.
			this.mMarkBytes = mMemStream.ToArray();
		}
		
		
		/// <summary>
		/// Closes the current stream and writer and, when a snapshot exists, starts a fresh stream
		/// holding just the snapshot bytes. Later writes then append after the marked point, and
		/// everything written since mark is dropped. A closed buffer is left unchanged.
		/// </summary>
		public void reset()
		{
			if (!mIsClosed)
			{
				mMemStream.Close();
				mBinWriter.Close();
				if (this.mMarkBytes != null)
				{
					try
					{
						mMemStream = new System.IO.MemoryStream();
						mBinWriter = new System.IO.BinaryWriter(mMemStream);
						// The snapshot is written raw, without a tag, because it already holds
						// complete tagged entries.
						mBinWriter.Write(this.mMarkBytes);
					}
					catch (System.IO.IOException)
					{}
				}
			}
		}
	}
}
