/*
 * Checks the wire encoding without a server: strings are converted to and from length-prefixed
 * UTF-8, and a MessageChannel runs over a pair of connected loopback sockets. The channel must
 * read back what it writes and refuse a malformed header.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using com.fenmevo.net;
using Xunit;

namespace com.fenmevo.tests
{
    public class ProtocolTests
    {
        [Fact]
        public void UTFStringsRoundTripAndInvalidBytesAreRefused()
        {
            // e-acute takes two bytes, the euro sign three
            byte[] utf = ElixirProtocol.StringToUTF("h\u00e9\u20ac");
            // The first two bytes hold the UTF-8 length, high byte first: 1 + 2 + 3 = 6.
            Assert.Equal(new byte[] { 0, 6, (byte)'h', 0xC3, 0xA9, 0xE2, 0x82, 0xAC }, utf);
            Assert.Equal("h\u00e9\u20ac", ElixirProtocol.UTFToString(utf));
            // 0xFF never occurs in UTF-8.
            Assert.Throws<IOException>(() => ElixirProtocol.UTFToString(new byte[] { 0, 1, 0xFF }));
            // A string longer than 32767 bytes must also round-trip.
            string large = new string('a', 40000);
            Assert.Equal(large, ElixirProtocol.UTFToString(ElixirProtocol.StringToUTF(large)));
            Assert.Equal(ElixirProtocol.MSG_TYPE_ERROR, ElixirProtocol.BuildMessage(0, ElixirProtocol.MSG_TYPE_ERROR, "x").GetMessageType());
        }

        [Fact]
        public void MessageChannelReadsWhatItWritesAndRefusesABadHeader()
        {
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            using TcpClient client = new TcpClient("127.0.0.1", ((IPEndPoint)server.LocalEndpoint).Port);
            using TcpClient peer = server.AcceptTcpClient();
            // Stopping the listener leaves the connection it already accepted open.
            server.Stop();
            MessageChannel writer = new MessageChannel(client.GetStream());
            MessageChannel reader = new MessageChannel(peer.GetStream());

            writer.WriteMessage(new Message(3, ElixirProtocol.MSG_TYPE_REPLY_DATA, new byte[] { 1, 2, 3 }));
            Message m = reader.ReadMessage();
            Assert.Equal(3, m.GetStatement());
            Assert.Equal(ElixirProtocol.MSG_TYPE_REPLY_DATA, m.GetMessageType());
            Assert.Equal(new byte[] { 1, 2, 3 }, m.GetBytes());

            // Raw zero bytes the length of a header are written past WriteMessage. Reading them
            // must fail and leave the reader disconnected.
            client.GetStream().Write(new byte[MessageChannel.HEADER_SIZE]);
            Assert.Throws<IOException>(() => reader.ReadMessage());
            Assert.False(reader.IsConnected());
        }
    }
}
