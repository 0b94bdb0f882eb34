// Stand-in for the report server, for running and testing the client here. It serves the
// templates under a root folder over the client's own wire protocol; see the README.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

using com.fenmevo.ers2.client;
using com.fenmevo.net;

namespace stubs
{
    /// <summary>
    /// Listens on 127.0.0.1 and serves each connection on its own thread. A ".report" file is a
    /// report template, a ".data" file a data source: "param NAME TYPE DEFAULT" lines declare
    /// parameters, every other line is the body, in which ${NAME} is replaced, and a body line
    /// "---" ends a page.
    /// </summary>
    public class ReportServer
    {
        private static readonly Regex m_Call = new Regex("^(send|generate|trigger) \"([^\"]*)\"(?:\\[([^\\]]*)\\])?(?: to \"([^\"]*)\"(?:\\[([^\\]]*)\\])?)?$");
        private static readonly Regex m_Query = new Regex("^query (files|reports|parameters) in \"([^\"]*)\"$");
        private static readonly Regex m_Pair = new Regex("\"([^\"]*)\"=\"([^\"]*)\"");

        private TcpListener m_Listener;
        private string m_Root;
        private string m_Credentials;

        /// <summary>
        /// Arguments: [port] [root-folder] [user:password].
        /// </summary>
        public static void Main(string[] args)
        {
            ReportServer server = new ReportServer(args.Length > 0 ? int.Parse(args[0]) : ERSClient.PREFERRED_PORT,
                args.Length > 1 ? args[1] : "stubs/ReportServer/repository", args.Length > 2 ? args[2] : "Anonymous:anonymous");
            Console.WriteLine("Report server stand-in listening on 127.0.0.1:" + server.GetPort());
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts listening at once; port 0 takes any free port.
        /// </summary>
        public ReportServer(int port, string root, string credentials)
        {
            m_Root = Path.GetFullPath(root);
            m_Credentials = credentials;
            m_Listener = new TcpListener(IPAddress.Loopback, port);
            m_Listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int GetPort()
        {
            return ((IPEndPoint)m_Listener.LocalEndpoint).Port;
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client = m_Listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Answers one request after another until the client closes the connection.
        /// </summary>
        private void Serve(TcpClient client)
        {
            using (client)
            {
                MessageChannel channel = new MessageChannel(client.GetStream());
                string user = null;
                try
                {
                    Message request;
                    while ((request = channel.ReadMessage()) != null)
                    {
                        short statement = 0;
                        foreach (string text in Split(ElixirProtocol.AsString(request)))
                        {
                            if (!Execute(channel, statement++, text, ref user)) break;
                        }
                        channel.WriteMessage(new Message(0, ElixirProtocol.MSG_TYPE_DONE, null));
                    }
                }
                catch (IOException) { }
            }
        }

        /// <summary>
        /// Splits a request at each ';' outside double quotes, skipping empty statements.
        /// </summary>
        private static List<string> Split(string request)
        {
            List<string> statements = new List<string>();
            bool quoted = false;
            int start = 0;
            for (int i = 0; i <= request.Length; i++)
            {
                if (i < request.Length && request[i] == '"') quoted = !quoted;
                else if (i == request.Length || (request[i] == ';' && !quoted))
                {
                    string s = request.Substring(start, i - start).Trim();
                    if (s.Length > 0) statements.Add(s);
                    start = i + 1;
                }
            }
            return statements;
        }

        /// <summary>
        /// Returns false when the sign-in is refused, which skips the rest of the request.
        /// </summary>
        private bool Execute(MessageChannel channel, short st, string text, ref string user)
        {
            Match m = Regex.Match(text, "^user \"([^\"]*)\"$");
            if (m.Success)
            {
                user = m.Groups[1].Value == m_Credentials ? m_Credentials.Split(':')[0] : null;
                if (user == null) channel.WriteMessage(new ErrorMessage(st, ElixirProtocol.ERR_AUTHENTICATION, "Wrong user name or password"));
                return user != null;
            }
            if (user == null)
                channel.WriteMessage(new ErrorMessage(st, ElixirProtocol.ERR_AUTHORIZATION, "Not signed in: " + text));
            else if (text == "query filesystems")
                Reply(channel, st, ElixirProtocol.MSG_TYPE_REPLY_XML, Listing("filesystems", "filesystem", Directory.GetDirectories(m_Root)));
            else if ((m = Regex.Match(text, "^query filesystem \"([^\"]*)\"$")).Success && Directory.Exists(Resolve(m.Groups[1].Value)))
                Reply(channel, st, ElixirProtocol.MSG_TYPE_REPLY_XML, FileSystem(m.Groups[1].Value.Trim('/')));
            else if ((m = m_Query.Match(text)).Success && m.Groups[1].Value != "parameters" && Directory.Exists(Resolve(m.Groups[2].Value)))
            {
                List<string> files = new List<string>();
                foreach (string f in Directory.GetFiles(Resolve(m.Groups[2].Value)))
                    if (m.Groups[1].Value == "files" || f.EndsWith(".report")) files.Add(f);
                Reply(channel, st, ElixirProtocol.MSG_TYPE_REPLY_XML, Listing(m.Groups[1].Value, m.Groups[1].Value.TrimEnd('s'), files.ToArray()));
            }
            else if (m.Success && m.Groups[1].Value == "parameters" && File.Exists(Resolve(m.Groups[2].Value)))
            {
                XmlDocument doc = new XmlDocument();
                XmlElement root = Add(doc, "parameters");
                foreach (string[] p in ReadParameters(File.ReadAllLines(Resolve(m.Groups[2].Value))))
                {
                    XmlElement parameter = Add(root, "parameter");
                    Add(parameter, "key").InnerText = p[1];
                    Add(parameter, "type").InnerText = p[2];
                    Add(parameter, "value").InnerText = p[3];
                }
                Reply(channel, st, ElixirProtocol.MSG_TYPE_REPLY_XML, doc);
            }
            else if ((m = m_Call.Match(text)).Success && (m.Groups[1].Value == "send") == m.Groups[4].Success && File.Exists(Resolve(m.Groups[2].Value)))
            {
                Dictionary<string, string> target = Properties(m.Groups[5].Value);
                if (m.Groups[1].Value == "send" && m.Groups[4].Value != "me")
                    channel.WriteMessage(new ErrorMessage(st, ElixirProtocol.ERR_UNSUPPORTED_OPERATION, "Unsupported target: " + m.Groups[4].Value));
                else if (m.Groups[1].Value == "send")
                    Job(channel, st, m.Groups[2].Value, m.Groups[3].Value, target.GetValueOrDefault("mime-type", "text/plain"), user);
                else
                    Job(channel, st, m.Groups[2].Value, m.Groups[3].Value, m.Groups[1].Value == "generate" ? "text/csv" : null, user);
            }
            else
                channel.WriteMessage(new ErrorMessage(st, ElixirProtocol.ERR_REQUEST, "Unknown statement or path: " + text));
            return true;
        }

        /// <summary>
        /// Renders the template and answers progress, the data unless mimeType is null (a
        /// triggered job), then the job info.
        /// </summary>
        private void Job(MessageChannel channel, short st, string path, string properties, string mimeType, string user)
        {
            long received = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Dictionary<string, string> values = new Dictionary<string, string>();
            string[] lines = File.ReadAllLines(Resolve(path));
            foreach (string[] p in ReadParameters(lines)) values[p[1]] = p[3];
            foreach (KeyValuePair<string, string> kv in Properties(properties)) values[kv.Key] = kv.Value;
            long started = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            StringBuilder sb = new StringBuilder();
            int pages = 1;
            foreach (string line in lines)
            {
                if (IsParameter(line)) continue;
                if (line == "---") pages++;
                sb.Append(Regex.Replace(line, "\\$\\{(\\w+)\\}", v => values.GetValueOrDefault(v.Groups[1].Value, v.Value))).Append('\n');
            }
            byte[] data = Encoding.UTF8.GetBytes(sb.ToString());
            channel.WriteMessage(new ProgressMessage(st, 100, "Rendered " + path));
            if (mimeType != null)
            {
                channel.WriteMessage(new DataHeaderMessage(st, mimeType));
                channel.WriteMessage(new Message(st, ElixirProtocol.MSG_TYPE_REPLY_DATA, data));
            }
            XmlDocument doc = new XmlDocument();
            XmlElement root = Add(doc, JobInfo.Labels.JOBINFO);
            string[] entries = { JobInfo.Labels.NAME, path, JobInfo.Labels.MIME_TYPE, mimeType, JobInfo.Labels.PAGE_COUNT, pages.ToString(),
                JobInfo.Labels.BYTE_SIZE, (mimeType != null ? data.Length : 0).ToString(), JobInfo.Labels.JOB_RECEIVED, received.ToString(),
                JobInfo.Labels.JOB_STARTED, started.ToString(), JobInfo.Labels.JOB_ENDED, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(),
                JobInfo.Labels.STATUS_CODE, JobInfo.STATUS_OK.ToString(), JobInfo.Labels.JOB_OWNER, user };
            for (int i = 0; i < entries.Length; i += 2)
                if (entries[i + 1] != null) Add(root, "entry", "name", entries[i]).InnerText = entries[i + 1];
            Reply(channel, st, ElixirProtocol.MSG_TYPE_JOBINFO, doc);
        }

        private XmlDocument FileSystem(string name)
        {
            XmlDocument doc = new XmlDocument();
            string folder = Resolve(name);
            bool readOnly = (File.GetAttributes(folder) & FileAttributes.ReadOnly) != 0;
            AddFileObject(Add(doc, "filesystem", "system-name", name, "display-name", name, "read-only", readOnly.ToString().ToLower()), folder);
            return doc;
        }

        /// <summary>
        /// One file-object per folder or file, nested as on disk, its path as its own text.
        /// </summary>
        private void AddFileObject(XmlNode parent, string file)
        {
            bool folder = Directory.Exists(file);
            XmlElement el = Add(parent, "file-object", "name", Path.GetFileName(file), "ext", Path.GetExtension(file).TrimStart('.'),
                "is-folder", folder.ToString().ToLower(), "is-data", (!folder && file.EndsWith(".data")).ToString().ToLower(),
                "last-modified", new DateTimeOffset(File.GetLastWriteTimeUtc(file)).ToUnixTimeMilliseconds().ToString());
            el.AppendChild(el.OwnerDocument.CreateTextNode("/" + Path.GetRelativePath(m_Root, file).Replace('\\', '/')));
            if (folder)
                foreach (string child in Sorted(Directory.GetFileSystemEntries(file))) AddFileObject(el, child);
        }

        private static XmlDocument Listing(string rootName, string childName, string[] files)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = Add(doc, rootName);
            foreach (string f in Sorted(files)) Add(root, childName, "name", Path.GetFileName(f));
            return doc;
        }

        /// <summary>
        /// Each parameter as the split line: "param", name, type, default.
        /// </summary>
        private static List<string[]> ReadParameters(string[] lines)
        {
            List<string[]> parameters = new List<string[]>();
            foreach (string line in lines)
                if (IsParameter(line)) parameters.Add(line.Split(' ', 4));
            return parameters;
        }

        private static bool IsParameter(string line)
        {
            string[] p = line.Split(' ', 4);
            return p.Length == 4 && p[0] == "param";
        }

        private static Dictionary<string, string> Properties(string text)
        {
            Dictionary<string, string> properties = new Dictionary<string, string>();
            foreach (Match p in m_Pair.Matches(text)) properties[p.Groups[1].Value] = p.Groups[2].Value;
            return properties;
        }

        private string Resolve(string path)
        {
            return Path.Combine(m_Root, path.TrimStart('/'));
        }

        private static string[] Sorted(string[] names)
        {
            Array.Sort(names, StringComparer.Ordinal);
            return names;
        }

        private static XmlElement Add(XmlNode parent, string name, params string[] attributes)
        {
            XmlElement el = (parent as XmlDocument ?? parent.OwnerDocument).CreateElement(name);
            for (int i = 0; i < attributes.Length; i += 2) el.SetAttribute(attributes[i], attributes[i + 1]);
            parent.AppendChild(el);
            return el;
        }

        private static void Reply(MessageChannel channel, short st, int type, XmlDocument doc)
        {
            channel.WriteMessage(new Message(st, type, Encoding.UTF8.GetBytes(doc.OuterXml)));
        }
    }
}
