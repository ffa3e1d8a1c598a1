// Stand-ins for Twitch chat (a small IRC server: NICK, PASS, JOIN, PART, PRIVMSG, PING, QUIT) and the streamer's Stream
// Overlay server with its relay (see README); they log through the engine stand-in's Debug. A line typed here,
// "name: text", is posted to the chat as that viewer.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using DUCK.Crypto;
using MLAPI.Connection;
using UnityEngine;

Dictionary<string, string> settings = args.Select(arg => arg.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair[1]);
ChatServer chat = new ChatServer(IPEndPoint.Parse(settings.GetValueOrDefault("chat", "127.0.0.1:6667")));
new OverlayServer(IPEndPoint.Parse(settings.GetValueOrDefault("overlay", "127.0.0.1:7777")), settings.GetValueOrDefault("http", "http://127.0.0.1:8080/"),
    settings.GetValueOrDefault("models", "models"), settings.GetValueOrDefault("avatar", "CAT"), chat);
for (string line; (line = Console.ReadLine()) != null;)
{
    string[] viewerText = line.Split(": ", 2);
    chat.Channels().ForEach(channel => chat.Post(channel, viewerText[0], viewerText[^1]));
}

public class ChatServer
{
    // Each member's writer and channel ("" before JOIN).
    private readonly ConcurrentDictionary<StreamWriter, string> members = new ConcurrentDictionary<StreamWriter, string>();
    public readonly IPEndPoint EndPoint;

    // Every message posted: channel, sender, text.
    public event Action<string, string, string> Posted;

    public ChatServer(IPEndPoint endPoint)
    {
        TcpListener listener = new TcpListener(endPoint);
        listener.Start();
        EndPoint = (IPEndPoint)listener.LocalEndpoint;
        Debug.Log("chat: on " + EndPoint);
        Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client));
            }
        });
    }

    public List<string> Channels() => members.Values.Where(c => c != "").Distinct().ToList();

    private void Serve(TcpClient client)
    {
        StreamWriter member = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
        string nick = members[member] = "";
        try
        {
            StreamReader reader = new StreamReader(client.GetStream());
            for (string line; (line = reader.ReadLine()) != null && line != "QUIT";)
            {
                string[] words = line.Split(' ', 3);
                switch (words[0])
                {
                    case "NICK":
                        nick = words[1];
                        break;
                    case "JOIN":
                        Send(member, nick, "JOIN " + (members[member] = words[1].ToLower()));
                        break;
                    case "PART":
                        members[member] = "";
                        break;
                    case "PRIVMSG":
                        Post(members[member], nick, line.Substring(line.IndexOf(" :") + 2), member);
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
        members.TryRemove(member, out _);
        client.Close();
        Debug.Log("chat: " + nick + " left");
    }

    // Posts to the channel's members but the sender.
    public void Post(string channel, string sender, string text, StreamWriter from = null)
    {
        Debug.Log("chat: " + channel + " <" + sender + "> " + text);
        members.Where(m => m.Key != from && m.Value == channel).ToList().ForEach(m => Send(m.Key, sender, "PRIVMSG " + channel + " :" + text));
        Posted?.Invoke(channel, sender, text);
    }

    private static void Send(StreamWriter member, string sender, string message)
    {
        lock (member)
        {
            member.WriteLine(":" + sender + "!" + sender + "@" + sender + " " + message);
        }
    }
}

// Sends the client id, a welcome text and a player with its avatar type; answers requestAvatar where its models
// folder, served over HTTP, holds <type>.zip; logs the relay's join-room message; and, in the chat as the streamer,
// sends its address to a viewer whose code the companion confirmed, encrypted with that code.
public class OverlayServer
{
    private const string Confirmation = " successfully connected via Stream Overlay Companion.";
    private readonly ConcurrentDictionary<NetworkClient, bool> clients = new ConcurrentDictionary<NetworkClient, bool>();
    private readonly ConcurrentDictionary<string, string> codes = new ConcurrentDictionary<string, string>();
    private readonly HttpListener http = new HttpListener();
    private readonly TcpListener listener;
    public readonly IPEndPoint EndPoint;
    private ulong lastClientId;

    public OverlayServer(IPEndPoint endPoint, string httpPrefix, string models, string avatarType, ChatServer chat)
    {
        listener = new TcpListener(endPoint);
        listener.Start();
        EndPoint = (IPEndPoint)listener.LocalEndpoint;
        Debug.Log("overlay: on " + EndPoint + ", models at " + httpPrefix);
        Task.Run(async () =>
        {
            while (true)
            {
                NetworkClient client = new NetworkClient(await listener.AcceptTcpClientAsync());
                clients[client] = true;
                _ = Task.Run(() => client.Receive((kind, payload) =>
                {
                    BinaryReader reader = new BinaryReader(new MemoryStream(payload));
                    if (kind == NetworkClient.Connect)
                    {
                        Debug.Log("overlay: connection data " + Encoding.ASCII.GetString(payload));
                        client.Send(NetworkClient.Connect, BitConverter.GetBytes(++lastClientId));
                        client.Send(NetworkClient.Unnamed, Payload(writer => writer.Write("Welcome to the Stream Overlay server")));
                        client.Send(NetworkClient.Spawn, Payload(writer =>
                        {
                            writer.Write(1);
                            writer.Write("avatarType");
                            writer.Write(avatarType);
                        }));
                    }
                    else if (kind == NetworkClient.Named && reader.ReadString() == "requestAvatar")
                    {
                        string type = Encoding.ASCII.GetString(reader.ReadBytes(reader.Read7BitEncodedInt()));
                        string zip = Path.Combine(models, Path.GetFileName(type) + ".zip");
                        Debug.Log("overlay: requestAvatar " + type);
                        if (File.Exists(zip))
                        {
                            using ZipArchive archive = ZipFile.OpenRead(zip);
                            bool vrm = archive.Entries.Any(e => e.Name.EndsWith(".vrm"));
                            SendNamed("avatarResponse", type + (vrm ? "?VRM?" : "?OBJ?") + httpPrefix + Path.GetFileName(zip));
                        }
                    }
                    else if (kind == NetworkClient.Raw)
                    {
                        Debug.Log("overlay: join room " + new BinaryReader(new MemoryStream(payload, 4, payload.Length - 4)).ReadString());
                    }
                    else if (kind == NetworkClient.Lost)
                    {
                        clients.TryRemove(client, out _);
                    }
                }));
            }
        });
        http.Prefixes.Add(httpPrefix);
        http.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context = await http.GetContextAsync();
                string file = Path.Combine(models, Path.GetFileName(context.Request.Url.LocalPath));
                context.Response.StatusCode = File.Exists(file) ? 200 : 404;
                context.Response.Close(File.Exists(file) ? File.ReadAllBytes(file) : [], false);
            }
        });
        if (chat != null)
        {
            chat.Posted += (channel, sender, text) => OnChat(chat, channel, sender, text);
        }
    }

    public void Stop()
    {
        listener.Stop();
        http.Stop();
        clients.Keys.ToList().ForEach(c => c.tcp.Close());
    }

    // A viewer's 5-letter message is their code; once the companion confirms it, the address goes out encrypted with it.
    private void OnChat(ChatServer chat, string channel, string sender, string text)
    {
        if (Regex.IsMatch(text, "^[A-Z]{5}$"))
        {
            codes[sender] = text;
        }
        if (!text.EndsWith(Confirmation) || !codes.TryGetValue(text[..^Confirmation.Length], out string code))
        {
            return;
        }
        (string iv, string cipher) = SimpleAESEncryption.Encrypt(EndPoint.ToString(), code);
        chat.Post(channel, channel.TrimStart('#'), "&" + iv + " " + cipher);
    }

    // A named message to every viewer: its text as a byte array.
    public void SendNamed(string name, string text)
    {
        byte[] payload = Payload(writer =>
        {
            writer.Write(name);
            writer.Write7BitEncodedInt(text.Length);
            writer.Write(Encoding.ASCII.GetBytes(text));
        });
        clients.Keys.ToList().ForEach(c => c.Send(NetworkClient.Named, payload));
    }

    private static byte[] Payload(Action<BinaryWriter> write)
    {
        MemoryStream payload = new MemoryStream();
        write(new BinaryWriter(payload));
        return payload.ToArray();
    }
}
