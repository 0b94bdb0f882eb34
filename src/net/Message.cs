/*
 * Base type for protocol messages, holding a statement number, a type code and a raw byte payload.
 * Subclasses use the protected constructor and fill m_Bytes with their own encoding.
 */
using System;

namespace com.fenmevo.net
{
    /// <summary>
    /// General class for handling net messages
    /// </summary>
    public class Message 
    {
        protected short m_Statement;

        protected int m_Type;

        protected byte[] m_Bytes;

        /// <summary>
        /// Leaves m_Bytes null until the subclass assigns it, which is why ToString checks for
        /// null.
        /// </summary>
        protected Message(short statement, int msgType)
        {
            m_Statement = statement;
            m_Type = msgType;
        }

        public Message(short statement, int msgType, byte[] bytes)
        {
            m_Statement = statement;
            m_Type = msgType;
            m_Bytes = bytes;
        }

        public override String ToString()
        {
            if (m_Bytes != null )
                return "Message[type=" +
                    m_Type +
                    ", bytes=" +
                    m_Bytes.Length +
                    "]";
            else
                return "Message[type=" +
                    m_Type +
                    ", no bytes]";
        }

        public short GetStatement()
        {
            return m_Statement;
        }
        
        public int GetMessageType()
        {
            return m_Type;
        }

        /// <summary>
        /// Returns the stored array itself, not a copy, so callers share it with the message.
        /// </summary>
        public byte[] GetBytes()
        {
            return m_Bytes;
        }
    }
}
