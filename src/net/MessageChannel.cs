/*
 * Frames messages on a network stream. Each message is a 14-byte header (mark, version, statement,
 * message type and payload length) followed by the payload bytes. ReadMessage checks the mark and
 * version, then reads exactly the announced number of payload bytes. WriteMessage assembles header
 * and payload in memory and writes them in one call. An IOException while reading the header
 * returns null, and any later IOException closes and clears the stream.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Diagnostics;
using log4net;


namespace com.fenmevo.net
{
    /// <summary>
    /// Not MT-safe
    /// 
    /// Type Length Variable used to communicate between client and server
    /// sockets.  Ensures clean and complete reads.
    /// </summary>
    public class MessageChannel
    {
        public static readonly short HEADER = 0x7F07;
        public static readonly short VERSION = 0x0100;
        /// <summary>
        /// Three shorts and two ints: 2+2+2+4+4 = 14 bytes.
        /// </summary>
        public static readonly int HEADER_SIZE = 14;


        private static readonly ILog m_Log = LogManager.GetLogger(typeof(MessageChannel));
        private NetworkStream m_Channel;

        public MessageChannel(NetworkStream ch)
        {
            m_Channel= ch;
        }

        /// <summary>
        /// Not MT-safe.
        /// </summary>
        public Message ReadMessage()
        {
            m_Log.Debug("readMessage");
            Debug.Assert(m_Channel != null,"readMessage: Channel is null");
            try
            {
                byte[] bh = null;
                // Read in header
                try {
                    bh = new byte[HEADER_SIZE];
                    ElixirProtocol.ReadFully(m_Channel,bh);
                } catch(IOException) {
                    // Client going away.
                    m_Log.Debug("channel closed");
                    return null;
                }

                MemoryStream bis = new MemoryStream(bh);
                short h = ElixirProtocol.ReadShort(bis);
                short v = ElixirProtocol.ReadShort(bis);

                m_Log.Debug("Message Header Nos:" + h + ", version:" + v);

                // A mismatch is raised as IOException so that the outer catch closes the stream.
                if(h != HEADER) throw (new IOException("Bad Header: " + h + " expected " + HEADER));
                if(v != VERSION) throw (new IOException("Bad Version: " + v + " expected " + VERSION));
                
                short p = ElixirProtocol.ReadShort(bis);
                int type = ElixirProtocol.ReadInt(bis);
                int len = ElixirProtocol.ReadInt(bis);
                byte[] bb = null;
                // Read in payload
                if ( len > 0 )
                {
                    bb = ReadPayload(len);
                    m_Log.Debug("readMessage dispatching type=" + type 	+ ", bytes=" + len);
                }
                else
                    m_Log.Debug("readMessage dispatching type=" + type + ", no bytes");

                // A zero or negative length leaves bb null, so the message carries no payload.
                return (new Message(p,type,bb));
            } catch(IOException e) {
                try {
                    m_Channel.Close();
                } catch(IOException) { }
                // Clearing the field makes IsConnected report false from now on.
                m_Channel = null;
                throw (new IOException("IOException in readMessage : " + e, e));
            }
        }

    /// <summary>
    ///  Not MT-safe.
    /// </summary>
    /// 

        public void  WriteMessage(Message msg)
        {
            m_Log.Debug("writeMessage " + msg);
            Debug.Assert( m_Channel != null,"writeMessage: Channel is null");
            MemoryStream bos = new MemoryStream();

            ElixirProtocol.WriteShort(bos,HEADER);
            ElixirProtocol.WriteShort(bos,VERSION);
            ElixirProtocol.WriteShort(bos, msg.GetStatement());
            ElixirProtocol.WriteInt(bos, msg.GetMessageType());

            byte[] msgbytes = msg.GetBytes();
            // A null payload is written as length 0, which the reader turns back into a null
            // payload.
            if ( msgbytes != null ) {
                ElixirProtocol.WriteInt(bos, msgbytes.Length);
                ElixirProtocol.WriteBytes(bos,msgbytes);
            }
            else
                ElixirProtocol.WriteInt(bos, 0);
	        	

	byte[] payload = ElixirProtocol.GetBytes(bos);
            m_Channel.Write(payload,0,payload.Length);
            // Only a banner and the byte count reach the console, not the bytes themselves.
            Dump("Client Sending",payload,0,payload.Length);
        }

        public void Close()
        {      
         try
            {
                m_Channel?.Close();
                m_Channel = null;
            }
            catch(IOException e)
            {
                throw (new IOException("Exception during close: " + e, e));
            }
        }

       public bool IsConnected()
       {
            return (m_Channel != null);
       }

        /// <summary>
        /// Reads chunks of at most 8192 bytes until len bytes arrive. For len 20000, full reads
        /// take 8192, 8192 and then 3616. A read of 0 means the stream ended early and raises
        /// IOException.
        /// </summary>
        private byte[] ReadPayload(int len)
        {
            MemoryStream payload = new MemoryStream();
            byte[] chunk = new byte[Math.Min(len, 8192)];
            int remaining = len;
            while (remaining > 0)
            {
                int n = m_Channel.Read(chunk, 0, Math.Min(chunk.Length, remaining));
                if (n <= 0) throw (new IOException("Unexpected end of stream"));
                payload.Write(chunk, 0, n);
                remaining -= n;
            }
            return payload.ToArray();
        }
        
        private void Dump(string msg, byte[] data, int start, int len) {
            System.Console.WriteLine("-------------------------");
            System.Console.WriteLine(msg);
            System.Console.WriteLine(len + " bytes");
            System.Console.WriteLine("-------------------------");
        }
    }

}
