/*
 * Checks each ERSClient call, and the lower-level ElixirClient, over loopback sockets against one
 * ReportServer shared by all tests. That server serves the sample folder tree found above the test
 * binaries. Most tests build a fresh client through NewClient, whose credentials match the
 * server's, so tests share only the server and its files. The expectations follow from that
 * server's answers: listings sorted by ordinal name, paths written from the root with a leading
 * slash, and an error for any path that does not exist.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using com.fenmevo.ers2.client;
using com.fenmevo.net;
using stubs;
using Xunit;

namespace com.fenmevo.tests
{
    /// <summary>
    /// Each job through ERSClient or ElixirClient against the stand-in server and its sample root.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Static, so it starts once when the class is first used. Port 0 lets it take any free
        /// port, which NewClient reads back through GetPort.
        /// </summary>
        private static readonly ReportServer m_Server = new ReportServer(0, Repository(), "Anonymous:anonymous");

        private static string Repository()
        {
            string dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs/ReportServer/repository"))) dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "stubs/ReportServer/repository");
        }

        private static ERSClient NewClient()
        {
            // The server compares the whole user:password text with its own, so these are the only
            // credentials it accepts.
            return new ERSClient("localhost", m_Server.GetPort(), "Anonymous", "anonymous");
        }

        [Fact]
        public void GetFileSystemsListsTheSample()
        {
            // The server lists the root's subfolders as file systems, so the sample has exactly
            // one, sales.
            Assert.Equal(new[] { "sales" }, NewClient().GetFileSystems());
        }

        [Fact]
        public void GetFileSystemReturnsTheTree()
        {
            BasicFileObject root = NewClient().GetFileSystem("sales").GetRoot();
            Assert.Equal("sales", root.GetName());
            // Paths are relative to the server root with a leading slash, so they begin with the
            // file system name.
            Assert.Equal("/sales/invoice.report", root.GetChild("invoice.report").GetPath());
            Assert.True(root.GetChild("archive").IsFolder());
        }

        [Fact]
        public void NestedFilesBelongOnlyToTheirFolder()
        {
            BasicFileObject root = NewClient().GetFileSystem("sales").GetRoot();
            // notes.txt lies only inside archive, so a child lookup on the root must not reach
            // into subfolders.
            Assert.Null(root.GetChild("notes.txt"));
            Assert.Equal("/sales/archive", root.GetChild("archive").GetPath());
            Assert.Equal("/sales/archive/notes.txt", root.GetChild("archive").GetChild("notes.txt").GetPath());
            Assert.Null(root.GetChild("archive").GetChild("january.txt"));
        }

        [Fact]
        public void GetFilesAndGetReportsListAFolder()
        {
            ERSClient client = NewClient();
            // Listings come back sorted by ordinal name, and the report list keeps only names
            // ending in .report.
            Assert.Equal(new[] { "customers.data", "invoice.report", "summary.report" }, client.GetFiles("/sales"));
            // In the default connection mode the client is expected to drop its connection after
            // each call.
            Assert.False(client.IsConnected());
            Assert.Equal(new[] { "invoice.report", "summary.report" }, client.GetReports("/sales"));
            Assert.False(client.IsConnected());
        }

        [Fact]
        public void GetParametersGivesNameTypeAndDefault()
        {
            Parameter[] parameters = NewClient().GetParameters("/sales/invoice.report");
            // Parameters come in the order of their param lines in the template, each giving name,
            // type and default.
            Assert.Equal(2, parameters.Length);
            Assert.Equal("customer", parameters[0].GetName());
            Assert.Equal("string", parameters[0].GetParamType());
            Assert.Equal("Acme Ltd", parameters[0].GetDefaultValue());
            Assert.Equal("0.00", parameters[1].GetDefaultValue());
        }

        [Fact]
        public void RenderReportWritesTheBodyAndReturnsItsJobInfo()
        {
            MemoryStream stream = new MemoryStream();
            Hashtable properties = new Hashtable { { "customer", "Example Corp" } };
            Hashtable targetProperties = new Hashtable { { "copies", "1" } };
            // The server accepts only me as a send target, and of the target properties it reads
            // only mime-type.
            JobInfo job = NewClient().RenderReport("/sales/invoice.report", "text/plain", stream, properties, "me", targetProperties);
            string text = Encoding.UTF8.GetString(stream.ToArray());
            Assert.Contains("Invoice for Example Corp\n", text);
            // Only customer was given, so the total keeps its declared default.
            Assert.Contains("Total due: 0.00\n", text);
            Assert.Equal(JobInfo.STATUS_OK, job.statusCode);
            Assert.Equal("/sales/invoice.report", job.name);
            Assert.Equal("text/plain", job.mimeType);
            // byteCount counts the data bytes the server sent, all of which end up in the stream.
            Assert.Equal(stream.Length, job.byteCount);
            // The server counts one page plus one for each --- line, so this template holds one
            // such line.
            Assert.Equal(2, job.pageCount);

            // the command has no escape for a double quote, so a value holding one is refused
            properties["customer"] = "Acme \"Best\" Ltd";
            Assert.Throws<ArgumentException>(() => NewClient().RenderReport("/sales/invoice.report", "text/plain", new MemoryStream(), properties, null));
        }

        [Fact]
        public void GenerateDataWritesTheRows()
        {
            MemoryStream stream = new MemoryStream();
            // The server sends generate results as text/csv and replaces ${region} in the rows
            // with the given value.
            JobInfo job = NewClient().GenerateData("/sales/customers.data", stream, new Hashtable { { "region", "south" } });
            Assert.Contains("2,Globex,south\n", Encoding.UTF8.GetString(stream.ToArray()));
            Assert.Equal(JobInfo.STATUS_OK, job.statusCode);
            Assert.Equal("text/csv", job.mimeType);
        }

        [Fact]
        public void TriggerJobReturnsItsJobInfoOnly()
        {
            // A triggered job sends no data, so the server reports a byte size of 0. The owner is
            // the user name before the colon.
            JobInfo job = NewClient().TriggerJob("/sales/summary.report", new Hashtable { { "month", "May" } });
            Assert.Equal(JobInfo.STATUS_OK, job.statusCode);
            Assert.Equal("Anonymous", job.jobowner);
            Assert.Equal(0, job.byteCount);
        }

        [Fact]
        public void ReuseModeKeepsOneConnectionUntilClose()
        {
            ERSClient client = NewClient();
            // In this mode the connection opened by the first call stays open for later calls
            // until Close.
            client.SetConnectionMode(ERSClient.MODE_REUSE_CONNECTION);
            Assert.Single(client.GetFileSystems());
            Assert.True(client.IsConnected());
            Assert.Equal(2, client.GetParameters("/sales/invoice.report").Length);
            Assert.True(client.IsConnected());
            client.Close();
            Assert.False(client.IsConnected());
        }

        [Fact]
        public void UnknownReportGivesALoggedException()
        {
            // The server answers an unknown path with a request error. The client is expected to
            // turn that into a job info with this status rather than throw.
            JobInfo job = NewClient().RenderReport("/sales/missing.report", "text/plain", new MemoryStream(), null, null);
            Assert.Equal(JobInfo.STATUS_LOGGED_EXCEPTION, job.statusCode);
        }

        [Fact]
        public void UnknownFileSystemGivesNull()
        {
            Assert.Null(NewClient().GetFileSystem("missing"));
        }

        [Fact]
        public void RefusedSignInAndNoServerGiveALoggedException()
        {
            ERSClient wrong = new ERSClient("localhost", m_Server.GetPort(), "Anonymous", "wrong");
            // A refused sign-in makes the server skip the rest of the request, so the render fails
            // and the listing comes back empty rather than throwing.
            Assert.Equal(JobInfo.STATUS_LOGGED_EXCEPTION, wrong.RenderReport("/sales/invoice.report", "text/plain", new MemoryStream(), null, null).statusCode);
            Assert.Empty(wrong.GetFileSystems());

            // Binding port 0 and stopping at once yields a port that was free a moment ago, where
            // no server is expected to answer.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            ERSClient none = new ERSClient("localhost", port, "Anonymous", "anonymous");
            Assert.Equal(JobInfo.STATUS_LOGGED_EXCEPTION, none.RenderReport("/sales/invoice.report", "text/plain", new MemoryStream(), null, null).statusCode);
        }

        [Fact]
        public void ElixirClientSendsRepliesToTheListenerInOrder()
        {
            ElixirClient client = new ElixirClient("localhost", m_Server.GetPort());
            RecordingListener l = new RecordingListener();
            // A successful user statement gets no reply of its own, so the events are those of the
            // send. They are progress, then one event for the data header and its data together,
            // then the job info, and done once every statement is answered.
            client.Send("user \"Anonymous:anonymous\";send \"/sales/summary.report\" to \"me\"[\"mime-type\"=\"text/plain\"];", l);
            Assert.Equal(new[] { "progress", "data text/plain", "job /sales/summary.report", "done" }, l.m_Events);
            client.Close();

            // a server that closes right after a data header
            TcpListener half = new TcpListener(IPAddress.Loopback, 0);
            half.Start();
            // This peer reads the request, writes only a data header and closes the socket when
            // the using block ends, so no data message ever follows.
            Task.Run(() =>
            {
                using TcpClient peer = half.AcceptTcpClient();
                MessageChannel channel = new MessageChannel(peer.GetStream());
                channel.ReadMessage();
                channel.WriteMessage(new DataHeaderMessage(0, "text/plain"));
            });
            RecordingListener cut = new RecordingListener();
            new ElixirClient("localhost", ((IPEndPoint)half.LocalEndpoint).Port).Send("send \"/sales/summary.report\";", cut);
            // A cut stream must end in Disconnected alone, with no data or done event.
            Assert.Equal(new[] { "disconnected" }, cut.m_Events);
            half.Stop();
        }

        [Fact]
        public void ElixirClientIsNotConnectedAfterClose()
        {
            ElixirClient client = new ElixirClient("localhost", m_Server.GetPort());
            // The constructor connects at once.
            Assert.True(client.IsConnected());
            client.Close();
            Assert.False(client.IsConnected());
            // A second Close must not throw.
            client.Close();
        }

        /// <summary>
        /// Records each callback as a short name in arrival order, for comparison with an expected
        /// sequence.
        /// </summary>
        private class RecordingListener : Listener
        {
            public List<string> m_Events = new List<string>();

            public void Progress(short statement, short percent, String desc) { m_Events.Add("progress"); }
            public void Reply(short statement, JobInfo jobinfo) { m_Events.Add("job " + jobinfo.name); }
            public void Reply(short statement, XmlDocument doc) { m_Events.Add("xml"); }
            public void Reply(short statement, String mimeType, byte[] data) { m_Events.Add("data " + mimeType); }
            public void Error(short statement, int code, String msg, Exception ex) { m_Events.Add("error " + code); }
            public void Disconnected() { m_Events.Add("disconnected"); }
            public void Done() { m_Events.Add("done"); }
        }
    }
}
