// Stand-in for the sailing data servers (HTTP files, channel cache, replays) and the node.js socket.io server: start, accept loop, routing, file serving.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public static class Program
{
    public static string Data;

    public static void Main(string[] args)
    {
        Data = args.Length > 0 ? Path.GetFullPath(args[0]) : FindData();
        TcpListener listener = new TcpListener(IPAddress.Loopback, 80);
        listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Start();
        NodeServer.StartPoller();
        Console.WriteLine("DataServer listening on 127.0.0.1:80");
        Console.Error.WriteLine("data folder " + Data);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Handle(client)) { IsBackground = true }.Start();
        }
    }

    static string FindData()
    {
        for (DirectoryInfo d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
        {
            string p = Path.Combine(d.FullName, "stubs", "DataServer", "data");
            if (Directory.Exists(p))
                return p;
        }
        throw new DirectoryNotFoundException("stubs/DataServer/data");
    }

    static void Handle(TcpClient client)
    {
        try
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                Dictionary<string, string> head = ReadHead(stream);
                if (head == null)
                    return;
                string path = head["path"];
                Console.Error.WriteLine(head["host"] + " " + path + (head["query"].Length > 0 ? "?" + head["query"] : ""));
                if (path.StartsWith("/socket.io/"))
                {
                    NodeServer.Run(stream, path);
                    return;
                }
                Dictionary<string, string> q = new Dictionary<string, string>();
                foreach (string pair in head["query"].Split('&'))
                {
                    int eq = pair.IndexOf('=');
                    if (eq > 0)
                        q[pair.Substring(0, eq)] = Uri.UnescapeDataString(pair.Substring(eq + 1));
                }
                byte[] body = path == "/nodejs/cache" ? Cache(q) : path == "/Replay" ? Replay(q) : File(head["host"], path);
                string status = body == null ? "404 Not Found" : "200 OK";
                body = body ?? Encoding.ASCII.GetBytes("not found");
                byte[] h = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: application/octet-stream\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                stream.Write(h, 0, h.Length);
                stream.Write(body, 0, body.Length);
            }
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("connection: " + e.Message);
        }
    }

    // Reads a request head (LF or CRLF line ends) up to the blank line: keys path, query, host (lower-cased, no port) and the headers (lower-cased names).
    public static Dictionary<string, string> ReadHead(Stream stream)
    {
        StringBuilder sb = new StringBuilder();
        while (!sb.ToString().EndsWith("\n\n") && !sb.ToString().EndsWith("\n\r\n"))
        {
            int b = stream.ReadByte();
            if (b < 0)
                return null;
            sb.Append((char)b);
        }
        string[] lines = sb.ToString().Replace("\r", "").Split('\n');
        Dictionary<string, string> head = new Dictionary<string, string>();
        foreach (string line in lines)
        {
            int colon = line.IndexOf(':');
            if (colon > 0)
                head[line.Substring(0, colon).Trim().ToLowerInvariant()] = line.Substring(colon + 1).Trim();
        }
        string[] req = lines[0].Split(' ');
        string target = req.Length > 1 ? req[1] : "/";
        int qm = target.IndexOf('?');
        head["path"] = Uri.UnescapeDataString(qm < 0 ? target : target.Substring(0, qm));
        head["query"] = qm < 0 ? "" : target.Substring(qm + 1);
        head["host"] = head.TryGetValue("host", out string host) ? host.Split(':')[0].ToLowerInvariant() : "";
        return head;
    }

    static byte[] File(string host, string path)
    {
        string file = Path.Combine(Data, host, path.TrimStart('/'));
        return host.Length > 0 && System.IO.File.Exists(file) ? System.IO.File.ReadAllBytes(file) : null;
    }

    static byte[] Cache(Dictionary<string, string> q)
    {
        q.TryGetValue("type", out string type);
        q.TryGetValue("appname", out string app);
        q.TryGetValue("channel", out string channel);
        q.TryGetValue("sync", out string sync);
        if (app == null || channel == null)
            return null;
        string answer = type == "init" ? Channels.Init(app, channel)
            : type == "getUpdate" && int.TryParse(sync, out int k) ? Channels.Update(app, channel, k) : null;
        return answer == null ? null : Encoding.UTF8.GetBytes(answer);
    }

    static byte[] Replay(Dictionary<string, string> q)
    {
        RaceFile race = q.TryGetValue("id", out string id) && int.TryParse(id, out int rid) ? Channels.RaceByRid(rid) : null;
        return race == null ? null : race.Stream(race.Length - 1);
    }
}
