using System;
using System.IO;
using System.Net.Sockets;
using log4net;

namespace com.fenmevo.net {

    /// <summary>
    /// Plain TCP client with one MessageChannel per connection.
    /// </summary>
    public class NetClient
    {
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(NetClient));

        private String m_Host;
        private int m_Port;
        private TcpClient m_Client;

        private MessageChannel m_MessageChannel;

        //external control can change this. if changed need to restart connection.
        private int m_TimeOut = -1;

        public NetClient(String host, int port)
        {
            m_Host = host;
            m_Port = port;

        }

        public NetClient(String host, int port, int timeout)
        {
            m_Host = host;
            m_Port = port;
            m_TimeOut = timeout;
        }

        /// <summary>
        ///  connect to server
        /// </summary>
        public void Open()
        {
            try
            {
                // Both branches connect the same way with no connect timeout. The timeout applies
                // only to send and receive, in milliseconds.
                if (m_TimeOut < 0)
                    m_Client = new TcpClient(m_Host,m_Port);
                else
                {
                    m_Client = new TcpClient(m_Host,m_Port);
                    m_Client.SendTimeout= m_TimeOut;
                    m_Client.ReceiveTimeout= m_TimeOut;
                }
                    
                m_MessageChannel = new MessageChannel(m_Client.GetStream());
            }
            catch(IOException e)
            {
                throw new IOException("Open error: " + e, e);
            }
        }        

        /// <summary>
        /// Sent the message to the server.. 
        /// </summary> 

        public void Send(Message msg)
        {
            m_MessageChannel.WriteMessage(msg);
        }

        
        /// <summary>
        /// Receive Message from the server...
        /// </summary> 
        public Message Receive()
        {
            return m_MessageChannel.ReadMessage();
        }

        
        /// <summary>
        /// A second Close without an Open does nothing, as m_Client is then null.
        /// </summary>
        public void Close()
        {
            try
            {
                m_Client?.Close();              
            }
            catch (IOException e)
            {
                throw (new IOException("Close error: " + e, e));
            }
			finally
			{
			m_Client = null;
			m_MessageChannel = null;
			}
        }

        public void SetTimeOut(int millisecond) {
            m_TimeOut = millisecond;

        }

        public int GetTimeout() {
            return m_TimeOut;
        }
        
        public String GetHost() {
            return m_Host;
        }

        public int GetPort() {
            return m_Port;
        }

        /// <summary>
        /// Reflects only the channel, which Close clears.
        /// </summary>
        public bool IsConnected() {
           if (m_MessageChannel == null) return false; 
           return m_MessageChannel.IsConnected();
        }
    }  // end of class


}// end of package
