// Stand-in for Twitch chat: a small IRC server (NICK, PASS, JOIN with its confirmation, PART, PRIVMSG relayed to
// the channel's other members, PING, QUIT). Not Twitch's server.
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
        public string nick;
        public HashSet<string> channels = new HashSet<string>();
    }

    private readonly List<Member> members = new List<Member>();
    public readonly IPEndPoint EndPoint;

    // Every message posted: channel, sender, text.
    public event Action<string, string, string> Posted;

    public ChatServer(IPEndPoint endPoint)
    {
        TcpListener listener = new TcpListener(endPoint);
        listener.Start();
        EndPoint = (IPEndPoint)listener.LocalEndpoint;
        Log.Write("chat: on " + EndPoint);
        Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client));
            }
        });
    }

    public List<string> Channels()
    {
        lock (members)
        {
            return members.SelectMany(m => m.channels).Distinct().ToList();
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
            for (string line; (line = reader.ReadLine()) != null && line != "QUIT";)
            {
                string[] words = line.Split(' ', 3);
                string channel = words.Length > 1 ? words[1].ToLower() : "";
                switch (words[0])
                {
                    case "NICK":
                        member.nick = words[1];
                        break;
                    case "JOIN":
                        member.channels.Add(channel);
                        Send(member, member.nick, "JOIN " + channel);
                        break;
                    case "PART":
                        member.channels.Remove(channel);
                        break;
                    case "PRIVMSG":
                        Post(channel, member.nick, line.Substring(line.IndexOf(" :") + 2), member);
                        break;
                    case "PING":
                        Send(member, "tmi", "PONG" + line.Substring(4));
                        break;
                }
            }
        }
        catch (IOException)
        {
        }
        lock (members)
        {
            members.Remove(member);
        }
        client.Close();
        Log.Write("chat: " + member.nick + " left");
    }

    // Posts to the channel's members but the sender.
    public void Post(string channel, string sender, string text, object from = null)
    {
        Log.Write("chat: " + channel + " <" + sender + "> " + text);
        lock (members)
        {
            members.Where(m => m != from && m.channels.Contains(channel)).ToList().ForEach(m => Send(m, sender, "PRIVMSG " + channel + " :" + text));
        }
        Posted?.Invoke(channel, sender, text);
    }

    private static void Send(Member member, string sender, string message)
    {
        lock (member)
        {
            member.writer.WriteLine(":" + sender + "!" + sender + "@" + sender + " " + message);
        }
    }
}
