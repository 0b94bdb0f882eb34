/*
 * Encodes and decodes a progress message: one constructor writes statement, percent and UTF text
 * into m_Bytes, the other parses the same fields back from bytes in the same order. The field
 * order must match on both sides.
 */
using System;
using System.IO;
namespace com.fenmevo.net
{

    /*
	 * Progress
	 *        Statement  Percentage   Message
	 * size : [2]      + 2         + n
	 * 
	 */

    public class ProgressMessage : Message
    {
        private short m_Percent;
        private String m_Message;

        /// <summary>
        /// The payload is statement, percentage, then the UTF message, matching the layout above.
        /// </summary>
        public ProgressMessage(short statement, short percent, String msg) : base(statement, ElixirProtocol.MSG_TYPE_PROGRESS)
        {
            this.m_Percent = percent;
            this.m_Message = msg;

            MemoryStream ms = new MemoryStream();

            ElixirProtocol.WriteShort(ms, this.m_Statement);
            ElixirProtocol.WriteShort(ms, this.m_Percent);
            // The message text goes last, so it fills whatever follows the two shorts.
            ElixirProtocol.WriteBytes(ms, ElixirProtocol.StringToUTF(this.m_Message));

            this.m_Bytes = ElixirProtocol.GetBytes(ms);
        }

        public ProgressMessage(short statement, byte[] bb) : base(statement, ElixirProtocol.MSG_TYPE_PROGRESS)
        {

            // The raw bytes are kept as given, and the statement is then overwritten from the
            // payload, so the parameter value only reaches the base constructor.
            this.m_Bytes = bb;

            MemoryStream ms = new MemoryStream(bb);

            this.m_Statement = ElixirProtocol.ReadShort(ms);
            this.m_Percent = ElixirProtocol.ReadShort(ms);
            this.m_Message = ElixirProtocol.ReadUTF(ms);
        }

        public short GetPercent()
        {
            return this.m_Percent;
        }

        public String GetMessage()
        {
            return this.m_Message;
        }
    }
}
