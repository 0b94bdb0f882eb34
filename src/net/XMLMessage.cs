/*
 * Wraps a message whose payload is an XML document, parsing the bytes once in the constructor so
 * that GetDocument returns the loaded XmlDocument.
 */
using System;
using System.IO;
using System.Xml;
using log4net;

namespace com.fenmevo.net
{
	
	public class XMLMessage: Message
	{
        private XmlDocument m_Document;
        
        public XMLMessage(short statement, int protocol, byte[] bb) : base(statement, protocol)
        {
            m_Bytes= bb;
            try
            {
                    MemoryStream bis = new MemoryStream(m_Bytes);
                    m_Document= new XmlDocument();
                    m_Document.Load(bis);
            }
            catch(Exception e) {
                // Any load failure, including a null payload, becomes an IOException that keeps
                // only the cause's text.
                throw (new IOException("XML Builder Exception: " + e));
            }
        }
        
        /// <summary>
        /// The reply-XML message type is used by default.
        /// </summary>
        public XMLMessage(short statement,  byte[] bb ) :  this(statement, ElixirProtocol.MSG_TYPE_REPLY_XML, bb)
        {
        }
        
        public XmlDocument GetDocument()
        {
            return (m_Document);
        }	
    }
}
