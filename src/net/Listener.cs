/*
 * Callbacks keyed by a short statement id report progress, a reply as job info, XML or MIME-typed
 * bytes, or an error; two take no id.
 */
using System;
using System.Xml;
namespace com.fenmevo.net
{
    public interface Listener
    {
        void Progress(short statement, short percent, String desc);
        void Reply(short statement, JobInfo jobinfo);
        void Reply(short statement, XmlDocument doc);
        void Reply(short statement, String mimeType, byte[] data);
        void Error(short statement, int code, String msg, Exception ex);
        void Disconnected();
        void Done();
    }
}
