/*
 * Carries the MIME type that comes before a binary reply. One constructor encodes a type into a
 * length-prefixed UTF payload, and the other decodes a received payload back into the type.
 */
using System;
using System.IO;

namespace com.fenmevo.net
{
    /// <summary>
    /// Create a message indicating that it contains binary data. The message contains the mime type
    /// </summary>
    public class DataHeaderMessage : Message
    {
        public DataHeaderMessage(short statement, String mimeType)
            : base(statement, ElixirProtocol.MSG_TYPE_DATA_HEADER)
        {
            m_MimeType = mimeType;
            MemoryStream ms = new MemoryStream();
            // The payload is a 2-byte big-endian length followed by the encoded characters.
            // "text/xml" gives 0x00 0x08 followed by 8 bytes, 10 bytes in all.
            ElixirProtocol.WriteBytes(ms, ElixirProtocol.StringToUTF(m_MimeType));
            m_Bytes = ElixirProtocol.GetBytes(ms);
        }

        public DataHeaderMessage(short statement, byte[] bb)
            : base(statement, ElixirProtocol.MSG_TYPE_DATA_HEADER)
        {
            m_Bytes = bb;
            MemoryStream ms = new MemoryStream(bb);
            m_MimeType = ElixirProtocol.ReadUTF(ms);
        }

        public String GetMimeType() { return m_MimeType; }

        private String m_MimeType;
    }
}
