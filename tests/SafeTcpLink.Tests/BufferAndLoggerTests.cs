/*
 * Checks that values written with SacOutputBuffer read back from SacInputBuffer in the same order
 * and with the same values. It also checks that wrong-type reads, over-long strings, char values
 * and closed buffers raise IOException, and that ApiLogger writes to its file only the lines at or
 * above its level, with a fixed prefix. Every check builds its own buffers or temporary file, so
 * the tests share no state.
 */
using System;
using System.IO;
using System.Linq;
using com.calvidor.safe.tcplink.api;
using com.calvidor.safe.tcplink.api.buf;
using Xunit;

namespace com.calvidor.safe.tcplink.tests
{
    public class BufferAndLoggerTests
    {
        [Fact]
        public void EveryTypeWrittenIsReadBackInOrder()
        {
            string medium = new string('m', 300), longText = new string('l', 40000);
            byte[] block = { 1, 2, 3 }, bigBlock = Enumerable.Range(0, 40000).Select(i => (byte)i).ToArray();
            SacOutputBuffer o = new SacOutputBuffer();
            o.writeBoolean(true);
            // 0x1ff is read back as 0xff below, so only the low 8 bits of the byte survive.
            o.writeByte(0x1ff);
            o.writeDouble(-2.5e100);
            o.writeFloat(1.25f);
            o.writeShort(-12345);
            o.writeInt(-123456789);
            o.writeLong(long.MinValue + 1);
            o.writeShortString("short");
            // Null strings and a null byte array must come back as null, kept apart from the empty
            // string written next.
            o.writeShortString(null);
            o.writeString("");
            o.writeString(null);
            o.writeLongString(longText);
            o.writeLongString(null);
            o.writeAutoString("tiny");
            // The three lengths are 4, 300 and 40000. 300 is over the 127-character short-string
            // limit checked below, and 40000 is over the 32767-character string limit, so each
            // auto string must still round-trip whatever form the length forces.
            o.writeAutoString(medium);
            o.writeAutoString(longText);
            o.writeBytes(block);
            o.writeBytes(bigBlock);
            o.writeBytes(null);

            SacInputBuffer i = new SacInputBuffer(o.getByteArray());
            Assert.True(i.readBoolean());
            Assert.Equal(0xff, i.readByte());
            Assert.Equal(-2.5e100, i.readDouble());
            Assert.Equal(1.25f, i.readFloat());
            Assert.Equal(-12345, i.readShort());
            Assert.Equal(-123456789, i.readInt());
            Assert.Equal(long.MinValue + 1, i.readLong());
            Assert.Equal("short", i.readShortString());
            Assert.Null(i.readShortString());
            Assert.Equal("", i.readString());
            Assert.Null(i.readString());
            Assert.Equal(longText, i.readLongString());
            Assert.Null(i.readLongString());
            Assert.Equal("tiny", i.readAutoString());
            Assert.Equal(medium, i.readAutoString());
            Assert.Equal(longText, i.readAutoString());
            Assert.Equal(block, i.readBytes());
            Assert.Equal(bigBlock, i.readBytes());
            Assert.Null(i.readBytes());
            // Zero bytes left means every value read consumed exactly what its write produced.
            Assert.Equal(0, i.available());

            SacOutputBuffer d = new SacOutputBuffer();
            d.writeInt(42);
            d.writeString(null);
            d.writeShortString("x");
            // The text form lists each value as [type:value], and an input buffer over the same
            // bytes must describe them identically.
            Assert.Equal("[int:42] [String:null] [ShortString:x]", d.toString().TrimEnd());
            Assert.Equal(d.toString(), new SacInputBuffer(d.getByteArray()).toString());
        }

        [Fact]
        public void WrongTypesLimitsAndClosedBuffersRaise()
        {
            SacOutputBuffer o = new SacOutputBuffer();
            o.writeInt(1);
            SacInputBuffer i = new SacInputBuffer(o.getByteArray());
            // The mark lets each failed typed read be undone, so the int is still readable after
            // readLong and readShortString both reject it.
            i.mark();
            Assert.Throws<IOException>(() => i.readLong());
            i.reset();
            Assert.Throws<IOException>(() => i.readShortString());
            i.reset();
            Assert.Equal(1, i.readInt());
            Assert.Throws<IOException>(() => o.writeChar('c'));
            Assert.Throws<IOException>(() => i.readChar());
            // 128 characters is one over the short-string limit, and 32768 is one over the string
            // limit.
            Assert.Throws<IOException>(() => o.writeShortString(new string('x', 128)));
            Assert.Throws<IOException>(() => o.writeString(new string('x', 32768)));
            o.close();
            Assert.Throws<IOException>(() => o.writeInt(2));
            i.close();
            Assert.Throws<IOException>(() => i.readInt());
        }

        [Fact]
        public void LoggerWritesLinesAtOrAboveItsLevelToTheFile()
        {
            string file = Path.GetTempFileName();
            ApiLogger logger = new ApiLogger();
            // With the level at WARN, the DEBUG line is dropped and the WARN and FATAL lines are
            // kept, which gives the two lines asserted below.
            logger.init(file, ApiLogger.LOG_LEVEL_WARN);
            logger.logMsg(ApiLogger.LOG_LEVEL_DEBUG, "dropped debug");
            logger.logMsg(ApiLogger.LOG_LEVEL_WARN, "kept warning");
            logger.logMsg(ApiLogger.LOG_LEVEL_FATAL, "kept fatal");
            logger.cleanup();
            string[] lines = File.ReadAllLines(file);
            File.Delete(file);
            Assert.Equal(2, lines.Length);
            // Only the prefix and the message ending are asserted; the text between them is not
            // checked.
            Assert.StartsWith("[TcpLinkApi][WARN][", lines[0]);
            Assert.EndsWith("] kept warning", lines[0]);
            Assert.StartsWith("[TcpLinkApi][FATAL][", lines[1]);
        }
    }
}
