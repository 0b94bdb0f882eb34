using System;
using System.IO;
using System.Text;
using System.Xml;

namespace com.fenmevo.net
{
    /// <summary>  Provides support for communicating the ER-S Protocol
    /// between a client and Server.  This object creates and parses
    /// the protocol messages.
    /// </summary>
    public class ElixirProtocol
    {
        //used to send messages
        public const int MSG_TYPE_REQUEST = 1;

        //used to report operation progress
        public const int MSG_TYPE_PROGRESS = 2;

        //used to report errors
        public const int MSG_TYPE_ERROR = 4;

        //used to reply XML documents
        public const int MSG_TYPE_REPLY_XML = 17;

        //sent before sending data to the client. The return data
        // is split into 2 segments, message containing the data
        // mime type and the second segment containing the data.
        public const int MSG_TYPE_DATA_HEADER = 18;

        //data returned
        public const int MSG_TYPE_REPLY_DATA = 20;

        //marks the end of all replies for this  statement
        public const int MSG_TYPE_DONE = 32;

        //a job info reply
        public const int MSG_TYPE_JOBINFO = 64;

        //ERROR CODES. . .
        public const short ERR_REQUEST = 4097;

        public const short ERR_PARSE_XML = 4098;

        public const short ERR_UNKNOWN_TYPE = 4100;

        public const short ERR_AUTHORIZATION = 4104;

        public const short ERR_AUTHENTICATION = 4112;

        public const short ERR_UNSUPPORTED_OPERATION = 4128;

        public const short ERR_INTERNAL = 4160;

        public const short ERR_ABORTED = 4224;

        /// <summary>
        /// Converts the specified string to valid UTF format and inserts the required
        /// length into the byte[] so the resulting byte array contains a valid UTF
        /// string that can be parsed using readUTF.
        /// </summary>
        /// <param name="msg">The string to be converted to UTF bytes</param>
        /// <returns>
        /// A byte array containing the UTF format of the specified string with the
        /// appropriate UTF length encoded into the byte array for parsing
        /// </returns>
        public static byte[] StringToUTF(String msg)
        {

            MemoryStream bb = new MemoryStream();
            BinaryWriter dos = new BinaryWriter(bb);

            // Placeholder for the two-byte length, filled in once the encoded size is known.
            dos.Write((short)0);
            for (int i = 0; i < msg.Length; i++)
            {
                char c = msg[i];
                // Each char is encoded alone, so a surrogate pair becomes two three-byte
                // sequences; a NUL is written as a single zero byte.
                if (c <= '\x007F')
                    dos.Write((byte)c);
                else if (c > '\x07FF')
                {
                    dos.Write((byte)(0xE0 | ((0xF000 & c) >> 12)));
                    dos.Write((byte)(0x80 | ((0x0FC0 & c) >> 6)));
                    dos.Write((byte)(0x80 | ((0x003F & c) >> 0)));
                }
                else
                {
                    dos.Write((byte)(0xC0 | ((0x07C0 & c) >> 6)));
                    dos.Write((byte)(0x80 | ((0x003F & c) >> 0)));
                }
            }
            byte[] ret = GetBytes(bb);
            // The length excludes the prefix; e.g. "héllo" encodes to 6 bytes, giving prefix 0x00
            // 0x06. Strings over 65535 encoded bytes would wrap the length.
            short len = (short)(ret.Length - 2);
            ret[0] = (byte)((len >> 8));
            ret[1] = (byte)(len);
            return ret;
        }

        /// <summary>
        /// Assumes the byte array contains UTF formatted string
        /// that contains the size of the data in the first and
        /// second bytes
        /// </summary>
        /// <param name="bb">a UTF formatted string</param>
        /// <returns>ret a string from the UTF byte array</returns>
        public static String UTFToString(byte[] bb)
        {
            MemoryStream ms = new MemoryStream(bb);
            return ReadUTF(ms);
        }

        public static String ReadUTF(MemoryStream ms)
        {
            StringBuilder stringObj = new StringBuilder();
            //stringbuffer to be used by UTFToString
            int stringLength = ReadShort(ms) & 0xFFFF;
            int i = 2;
            // The counter starts at 2 to skip the prefix, so the loop reads exactly the declared
            // number of encoded bytes.
            while (i < stringLength + 2)
            {
                // Past the end ReadByte returns -1, which has the high bit set and falls to the
                // invalid-UTF exception.
                int c = ms.ReadByte();
                if ((c & 0x80) != 0)
                {
                    if ((c & 0xE0) == 0xC0)
                    {
                        int char2 = ms.ReadByte();
                        stringObj.Append((char)(((c & 0x1F) << 6) | (char2 & 0x3F)));
                        i += 2;
                    }
                    else if ((c & 0xF0) == 0xE0)
                    {
                        int char2 = ms.ReadByte();
                        int char3 = ms.ReadByte();
                        stringObj.Append((char)(((c & 0x0F) << 12) | ((char2 & 0x3F) << 6) | ((char3 & 0x3F) << 0)));
                        i += 3;
                    }
                    else
                        throw new System.IO.IOException("Invalid UTF String");
                }
                else
                {
                    stringObj.Append((char)c);
                    i++;
                }
            }
            return stringObj.ToString();
        }

        public static void WriteShort(MemoryStream ms, short s)
        {
            ms.WriteByte((byte)((s >> 8) & 0xFF));
            ms.WriteByte((byte)((s & 0xFF)));
        }

        public static void WriteInt(MemoryStream ms, int i)
        {
            ms.WriteByte((byte)((i >> 24) & 0xFF));
            ms.WriteByte((byte)((i >> 16) & 0xFF));
            ms.WriteByte((byte)((i >> 8) & 0xFF));
            ms.WriteByte((byte)((i & 0xFF)));
        }

        public static void WriteBytes(MemoryStream ms, byte[] bs)
        {
            ms.Write(bs, 0, bs.Length);
        }

        public static short ReadShort(MemoryStream ms)
        {
            short ch1 = (short)ms.ReadByte();
            short ch2 = (short)ms.ReadByte();
            // Big-endian; each byte is widened separately so values 128-255 stay positive before
            // shifting.
            return (short)((ch1 << 8) + (ch2 << 0));
        }

        public static int ReadInt(MemoryStream ms)
        {
            int ch1 = ms.ReadByte();
            int ch2 = ms.ReadByte();
            int ch3 = ms.ReadByte();
            int ch4 = ms.ReadByte();
            // Big-endian, the same byte order WriteInt produces.
            return (ch1 << 24) + (ch2 << 16) + (ch3 << 8) + (ch4 << 0);
        }

        public static byte[] ReadBytes(MemoryStream ms, int len)
        {
            byte[] bb = new byte[len];
            // A single Read; fewer bytes than requested leave the rest of the array zero.
            ms.Read(bb, 0, len);
            return bb;
        }

        /// <summary>
        /// Copies only up to the current position, not the stream length, so the stream must be
        /// positioned at its end when called.
        /// </summary>
        public static byte[] GetBytes(MemoryStream ms)
        {
            byte[] ret = new byte[ms.Position];
            byte[] msb = ms.GetBuffer();
            for (int i = 0; i < ret.Length; i++)
                ret[i] = msb[i];
            Console.WriteLine("*** pos=" + ms.Position + " buff.len=" + msb.Length +
                " ret len=" + ret.Length);
            return ret;
        }

        public static Message BuildMessage(short statement, int msgType, String msgString)
        {
            return new Message(statement, msgType, StringToUTF(msgString));
        }

        /// <summary>
        /// Loops because a socket read may return fewer bytes than asked; a zero-byte read means
        /// the peer closed mid-message.
        /// </summary>
        public static void ReadFully(System.Net.Sockets.NetworkStream s, byte[] bytes)
        {
            int offset = 0, len = bytes.Length;
            int count;
            while (len > 0)
            {
                count = s.Read(bytes, offset, len);
                if (count <= 0)
                    throw new EndOfStreamException("Connection closed before message was complete");
                offset += count;
                len -= count;
            }
        }

        public static String AsString(Message msg)
        {
            return UTFToString(msg.GetBytes());
        }

        public static XmlDocument AsXML(Message msg)
        {
            byte[] bytes = msg.GetBytes();
            MemoryStream ms = new MemoryStream(bytes);
            XmlDocument doc = new XmlDocument();
            // No resolver, so external DTDs and entities referenced by the reply are not fetched.
            doc.XmlResolver = null;
            doc.Load(ms);
            return doc;
        }
    }
}
