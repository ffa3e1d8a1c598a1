// Stand-in for Twitch chat: a small IRC server (NICK, PASS, JOIN with its confirmation, PART, PRIVMSG
// relayed to the channel's other members, PING, QUIT). Not Twitch's server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

public class ChatServer
{
    private class Member
    {
        public StreamWriter writer;
        public string nick = "*";
        public HashSet<string> channels = new HashSet<string>();
    }

    private readonly TcpListener listener;
    private readonly List<Member> members = new List<Member>();

    // Every message posted: channel, sender, text.
    public event Action<string, string, string> Posted;

    public ChatServer(IPEndPoint endPoint)
    {
        listener = new TcpListener(endPoint);
        listener.Start();
        Task.Run(Accept);
        Log.Write("chat: listening on " + listener.LocalEndpoint);
    }

    public IPEndPoint EndPoint => (IPEndPoint)listener.LocalEndpoint;

    public List<string> Channels()
    {
        lock (members)
        {
            return members.SelectMany(m => m.channels).Distinct().ToList();
        }
    }

    public void Stop()
    {
        listener.Stop();
        lock (members)
        {
            members.ForEach(m => m.writer.Close());
        }
    }

    private async Task Accept()
    {
        while (true)
        {
            TcpClient client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => Serve(client));
        }
    }

    private void Serve(TcpClient client)
    {
        Member member = new Member { writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" } };
        lock (members)
        {
            members.Add(member);
        }
        try
        {
            StreamReader reader = new StreamReader(client.GetStream());
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string[] words = line.Split(' ', 3);
                string channel = words.Length > 1 ? words[1].ToLower() : "";
                switch (words[0].ToUpper())
                {
                    case "NICK":
                        member.nick = words[1];
                        break;
                    case "JOIN":
                        member.channels.Add(channel);
                        Send(member, ":" + member.nick + "!" + member.nick + "@" + member.nick + " JOIN " + channel);
                        Log.Write("chat: " + member.nick + " joined " + channel);
                        break;
                    case "PART":
                        member.channels.Remove(channel);
                        break;
                    case "PRIVMSG":
                        Post(channel, member.nick, line.Substring(line.IndexOf(" :") + 2), member);
                        break;
                    case "PING":
                        Send(member, "PONG" + line.Substring(4));
                        break;
                    case "QUIT":
                        client.Close();
                        break;
                }
            }
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException)
        {
        }
        lock (members)
        {
            members.Remove(member);
        }
        Log.Write("chat: " + member.nick + " left");
    }

    // Posts to the channel's members but the sender.
    public void Post(string channel, string sender, string text, object from = null)
    {
        Log.Write("chat: " + channel + " <" + sender + "> " + text);
        lock (members)
        {
            members.Where(m => m != from && m.channels.Contains(channel)).ToList()
                .ForEach(m => Send(m, ":" + sender + "!" + sender + "@" + sender + " PRIVMSG " + channel + " :" + text));
        }
        Posted?.Invoke(channel, sender, text);
    }

    private static void Send(Member member, string line)
    {
        try
        {
            lock (member)
            {
                member.writer.WriteLine(line);
            }
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException)
        {
        }
    }
}
