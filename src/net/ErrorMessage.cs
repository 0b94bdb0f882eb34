/*
 * Encodes or decodes an error payload made of a big-endian statement short, a code short and a
 * length-prefixed UTF message. ElixirClient decodes the errors it receives with the byte-array
 * constructor.
 */
using System;
using System.IO;

namespace com.fenmevo.net
{
    /// <summary>
    /// Create a message meaning an error mess was received.
    /// The message contains the error text
    /// </summary>
    public class ErrorMessage : Message
    {
        public ErrorMessage(short statement, short code, String msg)
            : base(statement, ElixirProtocol.MSG_TYPE_ERROR)
        {
            m_Statement = statement;
            m_Code = code;
            m_Message = msg;
            MemoryStream ms = new MemoryStream();
            ElixirProtocol.WriteShort(ms, m_Statement);
            // For statement 0 and code 4098, the first four bytes are 0x00 0x00 0x10 0x02,
            // followed by the message length and text.
            ElixirProtocol.WriteShort(ms, m_Code);
            ElixirProtocol.WriteBytes(ms, ElixirProtocol.StringToUTF(m_Message));
            m_Bytes = ElixirProtocol.GetBytes(ms);
        }

        public ErrorMessage(short statement, byte[] bb)
            : base(statement, ElixirProtocol.MSG_TYPE_ERROR)
        {
            m_Bytes = bb;
            MemoryStream ms = new MemoryStream(m_Bytes);
            // The statement read from the payload replaces the one passed to the constructor, so
            // GetStatement reports the value found inside the payload.
            m_Statement = ElixirProtocol.ReadShort(ms);
            m_Code = ElixirProtocol.ReadShort(ms);
            m_Message = ElixirProtocol.ReadUTF(ms);
        }

        public short GetCode() { return m_Code; }

        public String GetMessage() { return m_Message; }

        private short m_Code;
        private String m_Message;
    }
}
