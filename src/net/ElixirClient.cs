/*
 * Opens a connection on construction and runs each request as one blocking exchange. Send wraps
 * the request text in a REQUEST message, then reads replies one at a time and turns each into a
 * call on the given Listener until the server sends DONE or the connection ends. GetDocument is a
 * shortcut that uses DocumentListener to return only the XML reply, turning errors and early
 * disconnects into IOExceptions. The connection stays open between requests until Close is called.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Xml;

using log4net;

namespace com.fenmevo.net
{
    /// <summary>
    /// This class provides the functionality of replaying ElixirProtocol commands to the server
    /// </summary>
    public class ElixirClient 
    {
        
        public static readonly int PREFERRED_PORT = 9001;
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(ElixirClient));

        private NetClient m_Client;

        /// <summary>
        /// The time-out is set before the connection is opened. The two-argument constructor never
        /// calls SetTimeOut.
        /// </summary>
        public ElixirClient(String host, int port, int timeout)
        {
            m_Client = new NetClient(host, port);
            m_Client.SetTimeOut(timeout);
            m_Client.Open();
        }

        public ElixirClient(String host, int port)
        {
            m_Client = new NetClient(host, port);
            m_Client.Open();
        }

        public void Close()
        {
            m_Client.Close();
        }

        public void Send(String req, Listener l)
        {
            try
            {
                // Requests always go out with statement 0. Replies are not matched against it, and
                // the statement each reply carries is passed on to the listener unchanged.
                Message m = ElixirProtocol.BuildMessage(0, ElixirProtocol.MSG_TYPE_REQUEST, req);
                m_Client.Send(m);
                m_Log.Debug("Waiting for replies from server");
                bool done = false;
                // Only a DONE message or a null reply ends this loop. Errors, progress and unknown
                // types are reported and reading goes on, so a server that never sends DONE keeps
                // this call waiting on Receive.
                while (!done)
                {
                    Message reply = m_Client.Receive();
                    if (reply == null)
                    {
                        l.Disconnected();
                        done = true;
                        break;
                    }
                    int type = reply.GetMessageType();
                    switch (type)
                    {
                        case (ElixirProtocol.MSG_TYPE_PROGRESS):
                            ProgressMessage pm = new ProgressMessage(reply.GetStatement(), reply.GetBytes());
                            l.Progress(pm.GetStatement(), pm.GetPercent(), pm.GetMessage());
                            m_Log.Debug("ElixirProtocol.MSG_TYPE_PROGRESS, done:" + done);
                            break;
                        case (ElixirProtocol.MSG_TYPE_ERROR):
                            ErrorMessage em = new ErrorMessage(reply.GetStatement(), reply.GetBytes());
                            // Server errors carry no exception, so null is passed as ex.
                            l.Error(em.GetStatement(), em.GetCode(), em.GetMessage(), null);
                            m_Log.Debug("ElixirProtocol.MSG_TYPE_ERROR, done:" + done);
                            break;
                        case (ElixirProtocol.MSG_TYPE_DATA_HEADER):
                            DataHeaderMessage hm = new DataHeaderMessage(reply.GetStatement(), reply.GetBytes());
                            String mimeType = hm.GetMimeType();
                            // A data header is always followed by the data itself, so the next
                            // message is read directly here instead of in the loop; a null one
                            // means the server closed the connection, as above.
                            Message mReplyData = m_Client.Receive();
                            if (mReplyData == null)
                            {
                                l.Disconnected();
                                done = true;
                                break;
                            }
                            // Debug.Assert is evaluated only in debug builds. In other builds a
                            // message of any type here is passed to Reply as data.
                            System.Diagnostics.Debug.Assert(mReplyData.GetMessageType() == ElixirProtocol.MSG_TYPE_REPLY_DATA);
                            l.Reply(mReplyData.GetStatement(), mimeType, mReplyData.GetBytes());
                            m_Log.Debug("ElixirProtocol.MSG_TYPE_DATA_HEADER, done:" + done);
                            break;
                        case (ElixirProtocol.MSG_TYPE_REPLY_XML):
                            // Any failure while parsing, or inside the listener's XML Reply, is
                            // reported as ERR_PARSE_XML and the loop goes on.
                            try
                            {
                                XMLMessage xm = new XMLMessage(reply.GetStatement(), reply.GetBytes());
                                XmlDocument doc = xm.GetDocument();
                                l.Reply(reply.GetStatement(), doc);
                                m_Log.Debug("ElixirProtocol.MSG_TYPE_REPLY_XML, done:" + done);
                            }
                            catch (Exception ex)
                            {
                                l.Error(reply.GetStatement(), ElixirProtocol.ERR_PARSE_XML, "Error in replyXML: " + ex, ex);
                            }
                            break;
                        case (ElixirProtocol.MSG_TYPE_DONE):
                            l.Done();
                            done = true;
                            m_Log.Debug("ElixirProtocol.MSG_TYPE_DONE, done:" + done);
                            break;
                        case (ElixirProtocol.MSG_TYPE_JOBINFO):
                            JobInfoMessage jobinfoMsg = new JobInfoMessage(reply.GetStatement(), reply.GetBytes());
                            l.Reply(jobinfoMsg.GetStatement(), jobinfoMsg.GetJobInfo());
                            m_Log.Debug("ElixirProtocol.MSG_TYPE_JOBINFO, done:" + done);
                            break;
                        default:
                            // An unknown type is reported as an error but does not stop the loop.
                            // A reply of type 99, for example, produces ERR_UNKNOWN_TYPE and then
                            // the next message is read.
                            l.Error(reply.GetStatement(), ElixirProtocol.ERR_UNKNOWN_TYPE, "Unknown reply message type: " + type, null);
                            break;
                    }
                }
                m_Log.Debug("End wait for replies from server");
            }
            catch (IOException e)
            {
                // IOExceptions thrown by the listener are caught here too. An error or early
                // disconnect seen by DocumentListener therefore reaches the caller wrapped in a
                // new IOException whose message starts with "Error creating message".
                throw new IOException("Error creating message: " + e, e);
            }
        }

        /// <summary>
        /// Blocks until the exchange ends. If several XML replies arrive, the last one is returned,
        /// and the first server error throws from inside Send.
        /// </summary>
        public XmlDocument GetDocument(String req)
        {
            DocumentListener dl = new DocumentListener();
            Send(req, dl);
            return dl.GetDocument();
        }

        public bool IsConnected()
        {
            return m_Client.IsConnected();
        }
    }

    /// <summary>
    /// Keeps only the XML reply and ignores progress, binary data and job info.
    /// </summary>
    public class DocumentListener : Listener
    {
        private XmlDocument m_Document;

        public void Progress(short statement, short percent, String desc) { }

        public void Reply(short statement, XmlDocument doc) { this.m_Document = doc; }

        public void Reply(short statement, String mimeType, byte[] data) { }

        public void Reply(short statement, JobInfo jobinfo) { }

        /// <summary>
        /// Throwing here ends Send at the first error, so later replies to the request are never
        /// read.
        /// </summary>
        public void Error(short statement, int code, String msg, Exception ex)
        {
            throw new IOException("Error reading document[" + statement + "] " + code + ": " + msg + " " + ex);
        }

        /// <summary>
        /// A disconnect after an XML reply has arrived is accepted; one that comes before any reply
        /// throws.
        /// </summary>
        public void Disconnected()
        {
            if (m_Document == null)
                throw new IOException("Server disconnected");
        }

        public void Done() { }

        public XmlDocument GetDocument() { return m_Document; }
    }
}
