/*
 * Parses a job-information reply. XMLMessage loads the payload, and each child element of the root
 * is matched by its name attribute against JobInfo.Labels. The text of a matching element is
 * copied into the corresponding public field of a new JobInfo. Only the fields are filled, and the
 * entry table stays empty.
 */
using System;
using System.Xml;
using log4net;

namespace com.fenmevo.net
{
    public class JobInfoMessage  : XMLMessage
    {
         private static readonly  ILog m_Log = LogManager.GetLogger(typeof(JobInfo));
         private JobInfo m_JobInfo;

        public JobInfoMessage(short statement, byte[] bb ):base(statement,ElixirProtocol.MSG_TYPE_JOBINFO, bb)
        {
             XmlDocument doc =GetDocument();
             XmlElement docelement= doc.DocumentElement;
             m_JobInfo = new JobInfo();
             // Elements named with unhandled labels such as record-count are ignored. A missing
             // name attribute gives an empty string, which matches no label.
             foreach (XmlElement el in docelement.ChildNodes)
             {
                String name= el.GetAttribute("name");
                String value=el.InnerText;
                
                if (name==null || value==null) continue; 
                
                if (JobInfo.Labels.NAME.Equals(name)) {
                    m_JobInfo.name= value;
                }
                else if (JobInfo.Labels.MIME_TYPE.Equals(name)) {
                    m_JobInfo.mimeType= value;
                }
                else if (JobInfo.Labels.PAGE_COUNT.Equals(name)) {
                    // int.Parse and long.Parse throw on non-numeric or out-of-range text, and the
                    // exception leaves the constructor, so no message object is produced.
                    m_JobInfo.pageCount= int.Parse(value);
                }
                else if (JobInfo.Labels.BYTE_SIZE.Equals(name)) {
                    m_JobInfo.byteCount= long.Parse(value);
                }
                else if (JobInfo.Labels.JOB_RECEIVED.Equals(name)) {
                    m_JobInfo.received= long.Parse(value);
                }
                else if (JobInfo.Labels.JOB_STARTED.Equals(name)) {
                    m_JobInfo.started = long.Parse(value);
                }
                else if (JobInfo.Labels.JOB_ENDED.Equals(name)) {
                    m_JobInfo.ended = long.Parse(value);
                }
                else if (JobInfo.Labels.STATUS_CODE.Equals(name)){
                     m_JobInfo.statusCode= int.Parse(value);
                }
                else if (JobInfo.Labels.JOB_OWNER.Equals(name)) {
                    m_JobInfo.jobowner= value;
                }
             }            
        }

        public JobInfo GetJobInfo(){           
            return m_JobInfo;
        }
    }
}
