/*
 * Collects the replies of one request as a Listener: progress is logged, an XML reply or job info
 * is kept for later reading, binary data is written straight to the caller's stream, and an error
 * or the end of the exchange only sets flags. The caller reads the getters once the exchange has
 * ended.
 */
using System;
using System.IO;
using System.Xml;

using com.fenmevo.net;

using log4net;

namespace com.fenmevo.ers2.client
{
    public class BasicClientListener : Listener
    {
        public BasicClientListener(ILog log, Stream outStream)
        {
            m_Log = log; m_Out = outStream;
        }

        public void Progress(short statement, short percent, String desc)
        {
            m_Log.Info("progress:" + percent + "%, " + desc);
        }

        public void Reply(short statement, XmlDocument doc)
        {
            // A later XML reply replaces an earlier one, so only the last is kept.
            m_Document = doc;
            m_Log.Debug("Reply Doc: " + m_Document);
        }

        public void Reply(short statement, String mimeType, byte[] data)
        {
            if (m_Log.IsDebugEnabled)
                m_Log.Debug("recieving bytes, mimetype " + mimeType + " size " + data.Length);

            m_MimeType = mimeType;
            // The data is written in full from offset 0. m_ByteSize keeps the length of the most
            // recent chunk, not a running total. The stream is neither flushed nor closed here.
            m_Out.Write(data, 0, m_ByteSize = data.Length);
        }

        public void Reply(short statement, JobInfo jobinfo)
        {
            this.m_JobInfo = jobinfo;
        }

        public void Error(short statement, int code, String msg, Exception ex)
        {
            // ex may be null, because ElixirClient passes null for errors the server sends. String
            // concatenation turns null into nothing, giving for example "Error[0] 4100 Unknown
            // reply message type: 99 : ".
            m_ErrorMessage = "Error[" + statement + "] " + code + " " + msg + " : " + ex;
            m_Log.Error(m_ErrorMessage);
            m_bError = true;
        }

        public void Disconnected()
        {
            m_isDisconnect = true;
            m_Log.Debug("disconnected");
        }

        public void Done()
        {
            m_isDone = true;
            m_Log.Debug("done");
        }

        public bool HasError() { return m_bError; }

        public String GetErrorMessage() { return m_ErrorMessage; }

        public string GetMimeType() { return m_MimeType; }

        /// <summary>
        /// On error, this returns the job info received from the server if there is one. Otherwise
        /// it builds one with status STATUS_LOGGED_EXCEPTION and keeps it, so repeated calls return
        /// the same object. Without an error it returns whatever was received, which may be null.
        /// </summary>
        public JobInfo GetJobInfo()
        {
            if ( m_bError )
            {
                m_Log.Debug("GetJobInfo - Error: " + m_JobInfo);
                if (m_JobInfo != null)
                    return m_JobInfo;
                m_JobInfo = new JobInfo();
                m_JobInfo.statusCode = JobInfo.STATUS_LOGGED_EXCEPTION;
            }
            else
                m_Log.Debug("GetJobInfo - Success: " + m_JobInfo);
            return m_JobInfo;
        }

        public XmlDocument GetReply() { return m_Document; }

        private JobInfo m_JobInfo;

        private int m_ByteSize;

        private XmlDocument m_Document;

        private Stream m_Out;
        private bool m_bError = false;
        private String m_ErrorMessage;
        private String m_MimeType;

        private bool m_isDone = false;
        private bool m_isDisconnect = false;

        private ILog m_Log;
    }
}
