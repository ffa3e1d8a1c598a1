/*
 * Connects to an IRC server on a background task, logs in and joins one channel, and passes each
 * received line through a thread-safe queue that Update drains. StartChat sets the callbacks that
 * Update invokes. Each new start closes the previous socket and uses a fresh queue, so lines from
 * an old connection no longer reach Update.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using UnityEngine;

// Twitch chat over IRC: hands on the confirmed join and each message on the main thread, from Update.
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
        // With no nick set, the login is "justinfan" and a random five-digit number from 10000 to
        // 99999, such as justinfan48213.
        login = nick != "" ? nick.ToLower() : "justinfan" + new System.Random().Next(10000, 100000);
        this.onConnected = onConnected;
        this.onMessage = onMessage;
        // The reader task gets its own socket and queue, so it keeps using them even after a later
        // StartChat replaces the fields.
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
            chatWriter.Write((oauthToken != "" ? "PASS " + oauthToken + "\r\n" : "") + "NICK " + login + "\r\nJOIN " + channel + "\r\n");
            // Only the current connection publishes its writer, so a stale one that connects late
            // can't take over sending.
            if (client == tcp)
            {
                writer = chatWriter;
            }
            for (string line; (line = reader.ReadLine()) != null;)
            {
                if (line.StartsWith("PING"))
                {
                    // Answered on the reader thread at once, echoing the rest of the line: "PING
                    // :tmi.twitch.tv" gets "PONG :tmi.twitch.tv".
                    chatWriter.WriteLine("PONG" + line.Substring(4));
                }
                queue.Enqueue(line);
            }
        }
        catch (Exception e)
        {
            // A failed connect or a socket closed by StopChat ends reading here with a log line;
            // no callback is raised.
            Debug.Log("TwitchChat: " + e.Message);
        }
    }

    private void Update()
    {
        while (lines.TryDequeue(out string line))
        {
            // The parts are prefix, command, target and the rest. ":bob!bob@host PRIVMSG #chan :hi
            // there" gives sender "bob" and the message "hi there".
            string[] parts = line.Split(' ', 4);
            string sender = parts[0].Split('!')[0].TrimStart(':');
            // Only the server's echo of our own JOIN counts as connected; other users' joins are
            // ignored.
            if (parts.Length > 2 && parts[1] == "JOIN" && sender == login)
            {
                onConnected();
            }
            else if (parts.Length > 3 && parts[1] == "PRIVMSG")
            {
                onMessage(sender, parts[3].Substring(1));
            }
        }
    }

    public void SendChatMessage(string text)
    {
        // The writer is null before the connection is up and after StopChat, and text sent then is
        // dropped.
        writer?.WriteLine("PRIVMSG " + channel + " :" + text);
    }

    public void StopChat()
    {
        // Closing the socket ends the blocked read on the reader task.
        client?.Close();
        client = null;
        writer = null;
    }
}
