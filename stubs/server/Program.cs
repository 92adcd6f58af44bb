// A stand-in for the coordination server that clishare logs in to, which can't be had here. It keeps
// the logged-in peers in memory and answers from what they send: on TCP the login, the meeting of two
// peers and their logout (each client message is padded to 1024 bytes), on UDP the port check.
// Use: dotnet run --project stubs/server [tcp port, 2701] [udp port, 2700]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

class Peer
{
    public string IpPrivate, Port, Ope, IpPublic;
}

static class Program
{
    static readonly Dictionary<Guid, Peer> peers = new Dictionary<Guid, Peer>();
    static readonly HashSet<Guid> onAir = new HashSet<Guid>();

    static void Main(string[] args)
    {
        int tcp = args.Length > 0 ? int.Parse(args[0]) : 2701;
        int udp = args.Length > 1 ? int.Parse(args[1]) : 2700;
        new Thread(() => ServeUdp(udp)) { IsBackground = true }.Start();
        var listener = new TcpListener(IPAddress.Any, tcp);
        listener.Start();
        Console.WriteLine($"server stand-in: TCP {tcp}, UDP {udp}");
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient client)
    {
        using (client)
        {
            NetworkStream stream = client.GetStream();
            string from = ((IPEndPoint)client.Client.RemoteEndPoint).Address.MapToIPv4().ToString();
            byte[] buffer = new byte[1024];
            while (true)
            {
                for (int got = 0, read; got < buffer.Length; got += read)
                {
                    try { read = stream.Read(buffer, got, buffer.Length - got); }
                    catch (IOException) { read = 0; }
                    if (read == 0) return;
                }
                string message = Encoding.UTF8.GetString(buffer);
                string answer;
                lock (peers) answer = Answer(message, from);
                Console.WriteLine($"{from} {message.Substring(0, 130)} -> {answer ?? "(no answer)"}");
                if (answer != null) stream.Write(Encoding.UTF8.GetBytes(answer));
            }
        }
    }

    // Fields: command 10, private IP 15, id 36, then UDP port 5, userid 60, ope 1 (login),
    // the other end's id 36 and ope 1 (meeting), or ope 1 (logout).
    static string Answer(string message, string from)
    {
        string command = message.Substring(0, 10);
        string ip = message.Substring(10, 15).Trim();
        if (!Guid.TryParse(message.Substring(25, 36), out Guid id)) return "CARISERROR id is no Guid";
        switch (command)
        {
            case "RELOGINSRV":
                peers[id] = new Peer { IpPrivate = ip, Port = message.Substring(61, 5).Trim(), Ope = message.Substring(126, 1), IpPublic = from };
                return "LOGINCOORE" + from.PadRight(15);
            case "RELOGOUTSR":
                peers.Remove(id);
                onAir.Remove(id);
                return null;
        }
        if (!Guid.TryParse(message.Substring(61, 36), out Guid other)) return "CARISERROR remote id is no Guid";
        switch (command)
        {
            case "RECONNPEER":
                if (!peers.TryGetValue(other, out Peer peer)) return "UNKNOWPEER";
                string ope = message.Substring(97, 1);
                if (peer.Ope == ope) return "NOP2PCONNE";
                return "DOOPEPEER2" + peer.IpPrivate.PadRight(15) + peer.Port.PadRight(5) + other + peer.IpPublic.PadRight(15) + (ope == "R" ? "P" : "A");
            case "ONAIRTOPER":
                onAir.Add(id);
                return "ONAIRTOPER0";
            case "PERISONAIR":
                return onAir.Contains(other) ? "PERISONAIR0" : "PERISONAIR1";
        }
        return "CARISERROR unknown command";
    }

    // CHKUDPPORT id port: NO when the port seen is the port sent (no port translation), else SI.
    static void ServeUdp(int port)
    {
        var udp = new UdpClient(port);
        while (true)
        {
            try
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                string message = Encoding.UTF8.GetString(udp.Receive(ref from));
                Console.WriteLine($"{from} {message}");
                if (message.StartsWith("CHKUDPPORT") && message.Length >= 51)
                {
                    byte[] answer = Encoding.UTF8.GetBytes("CHKUDPPORT" + (message.Substring(46, 5).Trim() == from.Port.ToString() ? "NO" : "SI"));
                    udp.Send(answer, answer.Length, from);
                }
            }
            catch (SocketException e)
            {
                Console.WriteLine("udp: " + e.Message);
            }
        }
    }
}
