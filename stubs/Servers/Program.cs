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

// Reads key=value arguments for the chat and overlay endpoints, HTTP prefix, models folder and
// avatar type, starts a chat server and an overlay server hooked to its Posted event, then posts
// each console line to whichever channel was last joined. ChatServer serves each TCP client on its
// own task, records the channel each writer joined, and relays PRIVMSG text to the other members
// of that channel while raising Posted, which OverlayServer uses to store five-letter codes and
// answer a confirmation with its encrypted address.
Dictionary<string, string> settings = args.Select(arg => arg.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair[1]);
ChatServer chat = new(IPEndPoint.Parse(settings.GetValueOrDefault("chat", "127.0.0.1:6667")));
new OverlayServer(IPEndPoint.Parse(settings.GetValueOrDefault("overlay", "127.0.0.1:7777")), settings.GetValueOrDefault("http", "http://127.0.0.1:8080/"),
  settings.GetValueOrDefault("models", "models"), settings.GetValueOrDefault("avatar", "CAT"), chat);
for (string line; (line = Console.ReadLine()) != null;)
{
  string[] viewerText = line.Split(": ", 2);
  chat.Post(chat.channel, viewerText[0], viewerText[^1]);
}

public class ChatServer
{
  private readonly ConcurrentDictionary<StreamWriter, string> members = new();
  public readonly IPEndPoint EndPoint;
  public string channel;

  public event Action<string, string, string> Posted;

  public ChatServer(IPEndPoint endPoint)
  {
    TcpListener listener = new(endPoint);
    listener.Start();
    EndPoint = (IPEndPoint)listener.LocalEndpoint;
    Task.Run(async () =>
    {
      while (true)
      {
        TcpClient client = await listener.AcceptTcpClientAsync();
        _ = Task.Run(() => Serve(client));
      }
    });
  }

  private void Serve(TcpClient client)
  {
    StreamWriter member = new(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
    string nick = members[member] = "";
    try
    {
      StreamReader reader = new(client.GetStream());
      for (string line; (line = reader.ReadLine()) != null && line != "QUIT";)
      {
        string[] words = line.Split(' ', 3);
        // PASS matches no case here, so any token or none is accepted, unlike Twitch, which
        // answers a bad OAuth token with a login-failure NOTICE.
        switch (words[0])
        {
          case "NICK":
            nick = words[1];
            break;
          case "JOIN":
            Send(member, nick, "JOIN " + (members[member] = channel = words[1].ToLower()));
            break;
          case "PART":
            members[member] = "";
            break;
          case "PRIVMSG":
            Post(members[member], nick, words[2].Substring(1), member);
            break;
          case "PING":
            Send(member, "tmi", line.Replace("PING", "PONG"));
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

// Sends a viewer the client id, a welcome text and a player with its avatar type; answers requestAvatar where its
// models folder, served over HTTP, holds <type>.zip; logs the relay's join-room message; and, in the chat as the
// streamer, sends its address to a viewer whose code the companion confirmed, encrypted with that code.
public class OverlayServer
{
  private readonly ConcurrentDictionary<NetworkClient, bool> clients = new();
  private readonly ConcurrentDictionary<string, string> codes = new();
  private readonly HttpListener http = new();
  private readonly TcpListener listener;
  public readonly IPEndPoint EndPoint;
  private readonly string httpPrefix, models, avatarType;
  private ulong lastClientId;

  public OverlayServer(IPEndPoint endPoint, string httpPrefix, string models, string avatarType, ChatServer chat)
  {
    (this.httpPrefix, this.models, this.avatarType) = (httpPrefix, models, avatarType);
    listener = new(endPoint);
    listener.Start();
    EndPoint = (IPEndPoint)listener.LocalEndpoint;
    Task.Run(async () =>
    {
      while (true)
      {
        NetworkClient client = new(await listener.AcceptTcpClientAsync());
        clients[client] = true;
        _ = Task.Run(() => client.Receive((kind, payload) => OnFrame(client, kind, payload)));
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

  private void OnFrame(NetworkClient client, byte kind, byte[] payload)
  {
    BinaryReader reader = new(new MemoryStream(payload));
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
        SendNamed("avatarResponse", type + (archive.Entries.Any(e => e.Name.EndsWith(".vrm")) ? "?VRM?" : "?OBJ?") + httpPrefix + type + ".zip");
      }
    }
    else if (kind == NetworkClient.Raw)
    {
      reader.ReadInt32();
      Debug.Log("overlay: join room " + reader.ReadString());
    }
    else if (kind == NetworkClient.Lost)
    {
      clients.TryRemove(client, out _);
    }
  }

  public void Stop()
  {
    listener.Stop();
    http.Stop();
    clients.Keys.ToList().ForEach(c => c.tcp.Close());
  }

  private void OnChat(ChatServer chat, string channel, string sender, string text)
  {
    if (Regex.IsMatch(text, "^[A-Z]{5}$"))
    {
      codes[sender] = text;
    }
    string viewer = text.Replace(" successfully connected via Stream Overlay Companion.", "");
    if (viewer != text && codes.TryGetValue(viewer, out string code))
    {
      (string iv, string cipher) = SimpleAESEncryption.Encrypt(EndPoint.ToString(), code);
      chat.Post(channel, channel.TrimStart('#'), "&" + iv + " " + cipher);
    }
  }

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
    MemoryStream payload = new();
    write(new(payload));
    return payload.ToArray();
  }
}
