using System.Collections.Concurrent;
using System.Net.Sockets;
using UnityEngine;

// Twitch chat over IRC: joins the channel, hands on the confirmed join and each message on the main thread.
public class TwitchChat : MonoBehaviour
{
    [SerializeField] private string server = "irc.chat.twitch.tv";
    [SerializeField] private int port = 6667;
    [SerializeField] private string nick = "";
    [SerializeField] private string oauthToken = "";

    private TcpClient client;
    private StreamWriter writer;
    private ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
    private string channel;
    private string login;
    private Action onConnected;
    private Action<string, string> onMessage;

    public void StartChat(string channelName, string code, Action onConnected, Action<string, string> onMessage)
    {
        StopChat();
        channel = "#" + channelName.ToLower();
        login = nick != "" ? nick.ToLower() : "justinfan" + new Random().Next(10000, 100000);
        this.onConnected = onConnected;
        this.onMessage = onMessage;
        TcpClient tcp = client = new TcpClient();
        ConcurrentQueue<string> queue = lines = new ConcurrentQueue<string>();
        Task.Run(() => Read(tcp, queue));
    }

    private void Read(TcpClient tcp, ConcurrentQueue<string> queue)
    {
        try
        {
            tcp.Connect(server, port);
            StreamReader reader = new StreamReader(tcp.GetStream());
            StreamWriter chatWriter = new StreamWriter(tcp.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
            if (oauthToken != "")
            {
                chatWriter.WriteLine("PASS " + oauthToken);
            }
            chatWriter.WriteLine("NICK " + login);
            chatWriter.WriteLine("JOIN " + channel);
            if (client == tcp)
            {
                writer = chatWriter;
            }
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (line.StartsWith("PING"))
                {
                    chatWriter.WriteLine("PONG" + line.Substring(4));
                }
                queue.Enqueue(line);
            }
        }
        catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
        {
            Debug.Log("TwitchChat: " + e.Message);
        }
    }

    private void Update()
    {
        string line;
        while (lines.TryDequeue(out line))
        {
            // ":sender!user@host COMMAND #channel :text"
            string[] parts = line.Split(' ', 4);
            if (!line.StartsWith(":") || parts.Length < 3)
            {
                continue;
            }
            string sender = parts[0].Substring(1).Split('!')[0];
            if (parts[1] == "JOIN" && sender.Equals(login, StringComparison.OrdinalIgnoreCase))
            {
                onConnected();
            }
            else if (parts[1] == "PRIVMSG" && parts.Length == 4)
            {
                onMessage(sender, parts[3].Substring(1));
            }
        }
    }

    public void SendChatMessage(string text)
    {
        writer?.WriteLine("PRIVMSG " + channel + " :" + text);
    }

    public void StopChat()
    {
        client?.Close();
        client = null;
        writer = null;
    }
}
