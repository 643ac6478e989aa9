using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SocketIOClient;
using UnityEngine;
using Xunit;

/// <summary>The live connection's lower layers: websocket frames, the TCP client and the socket.io client, each against a loopback peer.</summary>
public class WebSocketTests
{
    // One unmasked frame with FIN set, as a server sends it.
    static byte[] Frame(string text)
    {
        byte[] p = Encoding.UTF8.GetBytes(text);
        byte[] f = new byte[p.Length + 2];
        f[0] = 0x81;
        f[1] = (byte)p.Length;
        p.CopyTo(f, 2);
        return f;
    }

    // Reads a request of the socket.io client, up to its empty line.
    static void ReadHead(Stream s)
    {
        string head = string.Empty;
        while (!head.EndsWith("\n\n"))
            head += (char)s.ReadByte();
    }

    static void Write(Stream s, string text) => s.Write(Encoding.ASCII.GetBytes(text));

    [Fact]
    public void AnEmptyFrameEndsWithItsHeader()
    {
        WSFrame frame = new WSFrame();
        Assert.False(frame.AddByte(0x89)); // a final ping
        Assert.True(frame.AddByte(0x00));  // without payload
        Assert.Empty(frame.GetPayload());
    }

    [Fact]
    public void TextFramesCarryUTF8BothWays()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        TCPClientWS ws = new TCPClientWS();
        try
        {
            Assert.True(ws.Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port));
            using Socket server = listener.AcceptSocket();
            server.ReceiveTimeout = 5000;
            string text = "5:::{\"name\":\"channelUpdate\",\"args\":[\"Zürich\"]}", msg = null;
            server.Send(Frame(text));
            for (int i = 0; i < 100 && !ws.GetMessage(out msg); i++)
                Thread.Sleep(50);
            Assert.Equal(text, msg);

            ws.SetEncodedMessage("3:::Genève");
            byte[] head = new byte[6], p = new byte[64];
            Assert.Equal(6, server.Receive(head));  // final text frame, masked, length, mask
            int n = server.Receive(p, head[1] & 0x7F, SocketFlags.None);
            for (int i = 0; i < n; i++)
                p[i] ^= head[2 + i % 4];
            Assert.Equal("3:::Genève", Encoding.UTF8.GetString(p, 0, n));
        }
        finally
        {
            ws.Disconnect();
            listener.Stop();
        }
    }

    [Fact]
    public void AMessageThatCannotBeSentIsNotSentOnTheNextConnection()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        TCPClientWS ws = new TCPClientWS();
        try
        {
            Assert.True(ws.Connect("127.0.0.1", port));
            using (Socket dropped = listener.AcceptSocket())
                dropped.LingerState = new LingerOption(true, 0);    // the server resets the connection
            Thread.Sleep(100);
            ws.SetMessage("lost\n");
            for (int i = 0; i < 100 && ws.IsConnected(); i++)
                Thread.Sleep(50);
            ws.Disconnect();
            Assert.True(ws.Connect("127.0.0.1", port));
            using Socket server = listener.AcceptSocket();
            server.ReceiveTimeout = 5000;
            ws.SetMessage("new\n");
            byte[] b = new byte[4];
            Assert.Equal(4, server.Receive(b));
            Assert.Equal("new\n", Encoding.ASCII.GetString(b));
        }
        finally
        {
            ws.Disconnect();
            listener.Stop();
        }
    }

    [Fact]
    public void TheServersDisconnectPacketClosesTheConnection()
    {
        NodeJSClient.GetInstance("SAXT_PROD");  // the one node client keeps the first app name it is asked for
        GameObject go = new GameObject("Node");
        go.AddComponent<NodeCommunicator>();    // the client's Disconnect marks its channels not ready
        TcpListener listener = new TcpListener(IPAddress.Loopback, 80);
        listener.Start();
        try
        {
            new SocketIOCClient().StartConnection("127.0.0.1");
            using TcpClient server = listener.AcceptTcpClient();
            NetworkStream s = server.GetStream();
            s.ReadTimeout = 10000;
            ReadHead(s);
            Write(s, "HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n13\r\nabc:60:60:websocket\r\n0\r\n\r\n");
            ReadHead(s);
            Write(s, "HTTP/1.1 101 Switching Protocols\r\n\r\n");
            s.Write(Frame("1::"));
            s.Write(Frame("0::"));
            // Heartbeats may come first; then the client closes its side (a read past the timeout throws).
            byte[] b = new byte[256];
            while (s.Read(b) > 0) { }
        }
        finally
        {
            listener.Stop();
            Object.Destroy(go);
            Engine.Frame(0f);
        }
    }
}
