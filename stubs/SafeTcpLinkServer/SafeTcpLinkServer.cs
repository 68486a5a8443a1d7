// Stand-in for the SafeTcpLink server, not the real one: a small working server for the tests and
// the example. It speaks the frames exactly as src/api/SockSender.cs writes them and
// src/api/SockReceiver.cs reads them.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using com.calvidor.safe.tcplink.api.buf;

namespace com.calvidor.safe.tcplink.stubs
{
    public class SafeTcpLinkServer
    {
        private const int MAX_SEGMENT_LEN = 32511;
        private const int CLIENT_ACKNOWLEDGE = 2;
        private const int ERR_CONNECT_FAILED = 64003;
        private const int ERR_DESTINATION_NODE_NOT_EXISTED = 63012;
        private const int ERR_INVALID_QNAME = 63100;
        private const int ERR_RECV_QMSG_TIMEOUT = 63101;

        // The stand-in's own copy of the AES-128-CBC key and IV the client uses.
        private static readonly byte[] AES_KEY = Encoding.ASCII.GetBytes("AES_KEY_16_BYTES");
        private static readonly byte[] AES_IV = { 0xac, 0x89, 0x19, 0x38, 0x9c, 0x64, 0x88, 0xd3, 0x54, 0x43, 0x60, 0x0A, 0x18, 0x6F, 0x70, 0x89 };

        private class StoredQMsg
        {
            internal long mId;
            internal bool mEncrypted, mCompressed, mRedelivered;
            internal int mPriority, mTtl;
            internal string mProperty;
            internal byte[] mBody;
            internal DateTime mSentAt = DateTime.UtcNow;
        }

        private class Connection
        {
            internal TcpClient mClient;
            internal NetworkStream mStream;
            internal string mId;
            internal bool mClosed;
            internal HashSet<(string rid, string topic)> mSubscriptions = new HashSet<(string, string)>();
            internal Dictionary<string, List<StoredQMsg>> mHeld = new Dictionary<string, List<StoredQMsg>>();
            internal HashSet<long> mResetSeqnos = new HashSet<long>();
            internal Dictionary<long, MemoryStream> mSegments = new Dictionary<long, MemoryStream>();
            internal object mWriteLock = new object();
        }

        private readonly Dictionary<string, string> mUsers;
        private readonly Dictionary<string, List<StoredQMsg>> mQueues = new Dictionary<string, List<StoredQMsg>>();
        private readonly List<Connection> mConnections = new List<Connection>();
        // Guards the queues, the connections and their state; waiting receives wait on it.
        private readonly object mLock = new object();
        private readonly TextWriter mLog;
        private TcpListener mListener;
        private long mNextQMsgId = 1;
        private long mNextSeqno = 1;

        public SafeTcpLinkServer(IDictionary<string, string> users, IEnumerable<string> queues, TextWriter log)
        {
            mUsers = new Dictionary<string, string>(users);
            foreach (string q in queues) mQueues[q] = new List<StoredQMsg>();
            mLog = TextWriter.Synchronized(log);
        }

        /// <summary>Listens on 127.0.0.1 and returns the bound port (port 0 picks a free one).</summary>
        public int start(int port)
        {
            mListener = new TcpListener(IPAddress.Loopback, port);
            mListener.Start();
            new Thread(acceptLoop) { IsBackground = true }.Start();
            return ((IPEndPoint)mListener.LocalEndpoint).Port;
        }

        /// <summary>Stops listening and closes every client connection.</summary>
        public void stop()
        {
            mListener.Stop();
            lock (mLock)
            {
                foreach (Connection c in mConnections.ToArray()) c.mClient.Close();
            }
        }

        /// <summary>Sends an async message (type 12) to every connection logged in with the id.</summary>
        public void sendAsyncMessage(string id, byte[] msg)
        {
            foreach (Connection c in snapshot().Where(c => c.mId == id))
            {
                sendMessage(c, 12, nextSeqno(), false, false, writeString(id), msg);
            }
        }

        /// <summary>Pushes (type 8) to each connection holding the rid with the topic, or with any of
        /// the topics joined by ';'.</summary>
        public void push(string topic, string rid, byte[] msg)
        {
            string[] topics = topic.Split(';');
            foreach (Connection c in snapshot())
            {
                bool held;
                lock (mLock) held = topics.Any(x => c.mSubscriptions.Contains((rid, x)));
                if (held) sendMessage(c, 8, nextSeqno(), false, false, concat(writeString(topic), writeString(rid)), msg);
            }
        }

        private Connection[] snapshot()
        {
            lock (mLock) return mConnections.ToArray();
        }

        private long nextSeqno()
        {
            return Interlocked.Increment(ref mNextSeqno) - 1;
        }

        private void acceptLoop()
        {
            try
            {
                while (true)
                {
                    Connection c = new Connection { mClient = mListener.AcceptTcpClient() };
                    c.mStream = c.mClient.GetStream();
                    lock (mLock) mConnections.Add(c);
                    new Thread(() => readLoop(c)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }

        private void readLoop(Connection c)
        {
            try
            {
                while (true)
                {
                    byte[] head = readFully(c.mStream, 4);
                    if (head == null) break;
                    int len = (head[2] << 8) | head[3];
                    byte[] rest = len >= 11 ? readFully(c.mStream, len - 4) : null;
                    if (head[0] != 0xEF || head[1] != 0xEF || rest == null || rest[len - 6] != 0xFE || rest[len - 5] != 0xFE)
                    {
                        mLog.WriteLine("bad frame, closing the connection");
                        break;
                    }
                    int type = rest[0];
                    long seqno = (long)beRead(rest, 1, 4);
                    handle(c, type, seqno, rest.Skip(5).Take(len - 11).ToArray());
                }
            }
            catch (Exception e)
            {
                mLog.WriteLine("connection ended: " + e.Message);
            }
            finally
            {
                closeConnection(c);
            }
        }

        private void closeConnection(Connection c)
        {
            c.mClient.Close();
            lock (mLock)
            {
                c.mClosed = true;
                mConnections.Remove(c);
                foreach (KeyValuePair<string, List<StoredQMsg>> held in c.mHeld)
                {
                    foreach (StoredQMsg m in held.Value) m.mRedelivered = true;
                    mQueues[held.Key].AddRange(held.Value);
                }
                c.mHeld.Clear();
                Monitor.PulseAll(mLock);
            }
            mLog.WriteLine("connection closed: id=" + c.mId);
        }

        private void handle(Connection c, int type, long seqno, byte[] body)
        {
            mLog.WriteLine("recv type=" + type + " seqno=" + seqno + " len=" + body.Length);
            int pos = 0;
            switch (type)
            {
                case 1:
                    byte[] plain;
                    try
                    {
                        plain = aes(body, false);
                    }
                    catch (CryptographicException)
                    {
                        sendNack(c, seqno, ERR_CONNECT_FAILED, "connect body not readable");
                        break;
                    }
                    string id = readString(plain, ref pos), password = readString(plain, ref pos);
                    if (mUsers.TryGetValue(id, out string known) && known == password)
                    {
                        c.mId = id;
                        sendAck(c, seqno, "connect accepted: id=" + id);
                    }
                    else
                    {
                        sendNack(c, seqno, ERR_CONNECT_FAILED, "connect refused: id=" + id);
                    }
                    break;

                case 4:
                case 5:
                    sendAck(c, seqno, type == 4 ? "disconnect acked" : "alive check acked");
                    break;

                case 2:
                case 3:
                    string rid = readString(body, ref pos), topic = readString(body, ref pos);
                    lock (mLock)
                    {
                        if (type == 2) c.mSubscriptions.Add((rid, topic));
                        else c.mSubscriptions.Remove((rid, topic));
                    }
                    sendAck(c, seqno, (type == 2 ? "subscribed" : "unsubscribed") + ": rid=" + rid + " topic=" + topic);
                    break;

                case 9:
                    bool enc = body[0] == 1, comp = body[1] == 1;
                    pos = 3;
                    string sacletId = readString(body, ref pos);
                    byte[] request = joinSegment(c, seqno, body, pos + 4);
                    if (request != null) handleSyncRequest(c, seqno, sacletId, enc, comp, request);
                    break;

                case 31:
                case 42:
                    pos = 7;
                    string qname = readString(body, ref pos);
                    string property = type == 42 ? readString(body, ref pos) : null;
                    byte[] qmsg = joinSegment(c, seqno, body, pos + 4);
                    if (qmsg == null) break;
                    StoredQMsg stored = new StoredQMsg
                    {
                        mEncrypted = body[0] == 1, mCompressed = body[1] == 1, mPriority = body[3],
                        mTtl = (int)beRead(body, 4, 2), mRedelivered = body[6] == 1, mProperty = property, mBody = qmsg
                    };
                    lock (mLock)
                    {
                        if (!mQueues.ContainsKey(qname))
                        {
                            stored = null;
                        }
                        else
                        {
                            stored.mId = mNextQMsgId++;
                            mQueues[qname].Add(stored);
                            Monitor.PulseAll(mLock);
                        }
                    }
                    if (stored == null) sendNack(c, seqno, ERR_INVALID_QNAME, "queue not defined: " + qname);
                    else sendFrame(c, 34, seqno, be(stored.mId, 8), "queue message stored: qname=" + qname + " msg-id=" + stored.mId);
                    break;

                case 32:
                case 37:
                case 41:
                case 43:
                case 45:
                case 46:
                case 47:
                    handleReceive(c, type, seqno, body);
                    break;

                case 35:
                    string commitQName = readString(body, ref pos);
                    if (!mQueues.ContainsKey(commitQName))
                    {
                        sendNack(c, seqno, ERR_INVALID_QNAME, "queue not defined: " + commitQName);
                        break;
                    }
                    lock (mLock) c.mHeld.Remove(commitQName);
                    sendAck(c, seqno, "held messages committed: qname=" + commitQName);
                    break;

                case 39:
                    long listenerSeqno = (long)beRead(body, 1, 4);
                    lock (mLock)
                    {
                        c.mResetSeqnos.Add(listenerSeqno);
                        Monitor.PulseAll(mLock);
                    }
                    mLog.WriteLine("queue listener reset: receive seqno=" + listenerSeqno);
                    break;

                default:
                    mLog.WriteLine("unknown type ignored: type=" + type);
                    break;
            }
        }

        private void handleSyncRequest(Connection c, long seqno, string sacletId, bool enc, bool comp, byte[] request)
        {
            if (comp) request = gzip(request, false);
            if (enc) request = aes(request, false);
            if (sacletId == "Echo")
            {
                byte[] reply = request;
                if (enc) reply = aes(reply, true);
                if (comp) reply = gzip(reply, true);
                sendMessage(c, 10, seqno, enc, comp, new byte[0], reply);
            }
            else if (sacletId == "NofDelegateSaclet")
            {
                SacInputBuffer buf = new SacInputBuffer(request);
                int kind = buf.readByte();
                List<(string rid, string topic)> pairs = new List<(string, string)>();
                if (kind == 1 || kind == 2)
                {
                    string topic = buf.readShortString();
                    for (int i = buf.readInt(); i > 0; i--) pairs.Add((buf.readShortString(), topic));
                }
                else if (kind == 3 || kind == 4)
                {
                    string rid = buf.readShortString();
                    for (int i = buf.readInt(); i > 0; i--) pairs.Add((rid, buf.readShortString()));
                }
                else
                {
                    for (int i = buf.readInt(); i > 0; i--)
                    {
                        string topic = buf.readShortString();
                        pairs.Add((buf.readShortString(), topic));
                    }
                }
                lock (mLock)
                {
                    foreach (var p in pairs)
                    {
                        if (kind % 2 == 1) c.mSubscriptions.Add(p);
                        else c.mSubscriptions.Remove(p);
                    }
                }
                sendAck(c, seqno, "bulk " + (kind % 2 == 1 ? "subscribe" : "unsubscribe") + " of " + pairs.Count + " pairs");
            }
            else
            {
                sendNack(c, seqno, ERR_DESTINATION_NODE_NOT_EXISTED, "no saclet: " + sacletId);
            }
        }

        private void handleReceive(Connection c, int type, long seqno, byte[] body)
        {
            int timeout = (int)beRead(body, 0, 2), mode = body[2], pos = 3;
            long pbMsgId = 0;
            if (type == 41 || type == 46)
            {
                pbMsgId = (long)beRead(body, 3, 8);
                pos = 11;
            }
            string qname = readString(body, ref pos);
            string selector = (type == 43 || type == 45 || type == 46 || type == 47) ? readString(body, ref pos) : null;
            bool noWait = type == 37 || type == 45 || type == 47;
            DateTime deadline = timeout > 0 ? DateTime.UtcNow.AddSeconds(timeout) : DateTime.MaxValue;
            lock (mLock)
            {
                if (!mQueues.ContainsKey(qname))
                {
                    sendNack(c, seqno, ERR_INVALID_QNAME, "queue not defined: " + qname);
                    return;
                }
                foreach (List<StoredQMsg> held in c.mHeld.Values) held.RemoveAll(m => m.mId == pbMsgId);
            }
            if (noWait)
            {
                lock (mLock)
                {
                    StoredQMsg m = take(c, qname, selector, mode);
                    if (m != null) deliver(c, seqno, m, mode);
                    else sendFrame(c, 38, seqno, new byte[0], "no queue message: qname=" + qname);
                }
                return;
            }
            new Thread(() =>
            {
                lock (mLock)
                {
                    while (!c.mClosed)
                    {
                        if (c.mResetSeqnos.Remove(seqno))
                        {
                            sendFrame(c, 40, seqno, new byte[0], "queue listener reset: qname=" + qname);
                            return;
                        }
                        StoredQMsg m = take(c, qname, selector, mode);
                        if (m != null)
                        {
                            deliver(c, seqno, m, mode);
                            return;
                        }
                        TimeSpan left = deadline - DateTime.UtcNow;
                        if (left <= TimeSpan.Zero)
                        {
                            sendNack(c, seqno, ERR_RECV_QMSG_TIMEOUT, "no queue message in time: qname=" + qname);
                            return;
                        }
                        // Wakes at least every second, so that a ttl running out is seen.
                        Monitor.Wait(mLock, left < TimeSpan.FromSeconds(1) ? left : TimeSpan.FromSeconds(1));
                    }
                }
            }) { IsBackground = true }.Start();
        }

        // Called under mLock: the highest priority first, then the oldest; expired ones are dropped.
        private StoredQMsg take(Connection c, string qname, string selector, int mode)
        {
            List<StoredQMsg> queue = mQueues[qname];
            queue.RemoveAll(m => m.mTtl > 0 && (DateTime.UtcNow - m.mSentAt).TotalSeconds > m.mTtl);
            StoredQMsg found = queue.Where(m => selector == null || m.mProperty == selector)
                .OrderByDescending(m => m.mPriority).ThenBy(m => m.mId).FirstOrDefault();
            if (found == null) return null;
            queue.Remove(found);
            if (mode == CLIENT_ACKNOWLEDGE)
            {
                if (!c.mHeld.ContainsKey(qname)) c.mHeld[qname] = new List<StoredQMsg>();
                c.mHeld[qname].Add(found);
            }
            return found;
        }

        private void deliver(Connection c, long seqno, StoredQMsg m, int mode)
        {
            byte[] fields = concat(be(m.mId, 8), new byte[] { (byte)m.mPriority }, be(m.mTtl, 2),
                new byte[] { (byte)mode, (byte)(m.mRedelivered ? 1 : 0) });
            if (m.mProperty != null) fields = concat(fields, writeString(m.mProperty));
            sendMessage(c, m.mProperty != null ? 44 : 33, seqno, m.mEncrypted, m.mCompressed, fields, m.mBody);
        }

        // Joins the segment that starts at pos with the earlier ones of the seqno; the whole message
        // once the eom flag (body[2]) is set, else null.
        private byte[] joinSegment(Connection c, long seqno, byte[] body, int pos)
        {
            if (!c.mSegments.TryGetValue(seqno, out MemoryStream joined))
            {
                joined = new MemoryStream();
                c.mSegments[seqno] = joined;
            }
            joined.Write(body, pos, body.Length - pos);
            if (body[2] != 1) return null;
            c.mSegments.Remove(seqno);
            return joined.ToArray();
        }

        // Sends flags, the fields, the total length and the message in segments of at most 32511 bytes.
        private void sendMessage(Connection c, int type, long seqno, bool enc, bool comp, byte[] fields, byte[] msg)
        {
            int pos = 0;
            do
            {
                int len = Math.Min(MAX_SEGMENT_LEN, msg.Length - pos);
                byte eom = (byte)(pos + len == msg.Length ? 1 : 0);
                byte[] segment = new byte[len];
                Array.Copy(msg, pos, segment, 0, len);
                byte[] flags = { (byte)(enc ? 1 : 0), (byte)(comp ? 1 : 0), eom };
                sendFrame(c, type, seqno, concat(flags, fields, be(msg.Length, 4), segment), "message segment: len=" + len + " total=" + msg.Length + " eom=" + eom);
                pos += len;
            } while (pos < msg.Length);
        }

        private void sendAck(Connection c, long seqno, string what)
        {
            sendFrame(c, 6, seqno, new byte[0], what);
        }

        private void sendNack(Connection c, long seqno, int reason, string what)
        {
            sendFrame(c, 7, seqno, be(reason, 2), "nack reason=" + reason + ": " + what);
        }

        private void sendFrame(Connection c, int type, long seqno, byte[] body, string what)
        {
            byte[] frame = concat(new byte[] { 0xEF, 0xEF }, be(11 + body.Length, 2), new byte[] { (byte)type },
                be(seqno, 4), body, new byte[] { 0xFE, 0xFE });
            try
            {
                lock (c.mWriteLock) c.mStream.Write(frame, 0, frame.Length);
                mLog.WriteLine("sent type=" + type + " seqno=" + seqno + " " + what);
            }
            catch (Exception e)
            {
                mLog.WriteLine("send failed: type=" + type + " seqno=" + seqno + " " + e.Message);
            }
        }

        private static byte[] aes(byte[] data, bool encrypt)
        {
            using (Aes a = Aes.Create())
            {
                a.Key = AES_KEY;
                a.IV = AES_IV;
                a.Mode = CipherMode.CBC;
                a.Padding = PaddingMode.PKCS7;
                ICryptoTransform t = encrypt ? a.CreateEncryptor() : a.CreateDecryptor();
                return t.TransformFinalBlock(data, 0, data.Length);
            }
        }

        private static byte[] gzip(byte[] data, bool compress)
        {
            MemoryStream output = new MemoryStream();
            if (compress)
            {
                using (GZipStream z = new GZipStream(output, CompressionMode.Compress, true)) z.Write(data, 0, data.Length);
            }
            else
            {
                using (GZipStream z = new GZipStream(new MemoryStream(data), CompressionMode.Decompress)) z.CopyTo(output);
            }
            return output.ToArray();
        }

        private static byte[] readFully(NetworkStream s, int n)
        {
            byte[] b = new byte[n];
            for (int got = 0, r; got < n; got += r)
            {
                r = s.Read(b, got, n - got);
                if (r <= 0) return null;
            }
            return b;
        }

        // A 2-byte length, then that many ASCII bytes.
        private static string readString(byte[] b, ref int pos)
        {
            int len = (int)beRead(b, pos, 2);
            string s = Encoding.ASCII.GetString(b, pos + 2, len);
            pos += 2 + len;
            return s;
        }

        private static byte[] writeString(string s)
        {
            byte[] b = Encoding.ASCII.GetBytes(s);
            return concat(be(b.Length, 2), b);
        }

        private static ulong beRead(byte[] b, int pos, int n)
        {
            ulong v = 0;
            for (int i = 0; i < n; i++) v = (v << 8) | b[pos + i];
            return v;
        }

        private static byte[] be(long v, int n)
        {
            byte[] b = new byte[n];
            for (int i = 0; i < n; i++) b[n - 1 - i] = (byte)(v >> (8 * i));
            return b;
        }

        private static byte[] concat(params byte[][] parts)
        {
            return parts.SelectMany(p => p).ToArray();
        }
    }
}
