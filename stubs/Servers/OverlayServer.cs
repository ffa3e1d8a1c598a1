// Stand-in for the streamer's Stream Overlay server and its relay, on one port, over the MLAPI stand-in's frames;
// it serves its models folder over HTTP and, in the chat as the streamer, sends its address to a viewer whose
// code the companion confirmed. Not the real server.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DUCK.Crypto;
using MLAPI.Connection;

public class OverlayServer
{
    private const string Confirmation = " successfully connected via Stream Overlay Companion.";
    private readonly TcpListener listener;
    public readonly IPEndPoint EndPoint;
    private readonly HttpListener http = new HttpListener();
    private readonly string httpPrefix, models, avatarType;
    private readonly List<NetworkClient> clients = new List<NetworkClient>();
    private readonly Dictionary<string, string> codes = new Dictionary<string, string>();
    private ulong lastClientId;

    public OverlayServer(IPEndPoint endPoint, string httpPrefix, string models, string avatarType, ChatServer chat)
    {
        (this.httpPrefix, this.models, this.avatarType) = (httpPrefix, models, avatarType);
        listener = new TcpListener(endPoint);
        listener.Start();
        EndPoint = (IPEndPoint)listener.LocalEndpoint;
        Task.Run(async () =>
        {
            while (true)
            {
                NetworkClient client = new NetworkClient(await listener.AcceptTcpClientAsync());
                lock (clients)
                {
                    clients.Add(client);
                }
                _ = Task.Run(() => client.Receive((kind, payload) => OnFrame(client, kind, payload)));
            }
        });
        http.Prefixes.Add(httpPrefix);
        http.Start();
        Task.Run(ServeModels);
        if (chat != null)
        {
            chat.Posted += (channel, sender, text) => OnChat(chat, channel, sender, text);
        }
        Log.Write("overlay: on " + EndPoint + ", models at " + httpPrefix);
    }

    public void Stop()
    {
        listener.Stop();
        http.Stop();
        lock (clients)
        {
            clients.ForEach(c => c.tcp.Close());
        }
    }

    // A viewer's 5-letter message is their code; once the companion confirms it, the address goes out encrypted with it.
    private void OnChat(ChatServer chat, string channel, string sender, string text)
    {
        string code;
        lock (codes)
        {
            if (Regex.IsMatch(text, "^[A-Z]{5}$"))
            {
                codes[sender] = text;
            }
            if (!text.EndsWith(Confirmation) || !codes.TryGetValue(text.Substring(0, text.Length - Confirmation.Length), out code))
            {
                return;
            }
        }
        (string iv, string cipher) = SimpleAESEncryption.Encrypt(EndPoint.ToString(), code);
        chat.Post(channel, channel.TrimStart('#'), "&" + iv + " " + cipher);
    }

    private void OnFrame(NetworkClient client, byte kind, byte[] payload)
    {
        BinaryReader reader = new BinaryReader(new MemoryStream(payload));
        if (kind == NetworkClient.Connect)
        {
            Log.Write("overlay: connection data " + Encoding.ASCII.GetString(payload));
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
            Log.Write("overlay: requestAvatar " + type);
            if (File.Exists(zip))
            {
                using ZipArchive archive = ZipFile.OpenRead(zip);
                SendNamed("avatarResponse", type + (archive.Entries.Any(e => e.Name.EndsWith(".vrm")) ? "?VRM?" : "?OBJ?") + httpPrefix + Path.GetFileName(zip));
            }
        }
        else if (kind == NetworkClient.Raw)
        {
            reader.ReadInt32();
            Log.Write("overlay: join room " + reader.ReadString());
        }
        else if (kind == NetworkClient.Lost)
        {
            lock (clients)
            {
                clients.Remove(client);
            }
        }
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
        lock (clients)
        {
            clients.ForEach(c => c.Send(NetworkClient.Named, payload));
        }
    }

    private static byte[] Payload(Action<BinaryWriter> write)
    {
        MemoryStream payload = new MemoryStream();
        write(new BinaryWriter(payload));
        return payload.ToArray();
    }

    private async Task ServeModels()
    {
        while (http.IsListening)
        {
            HttpListenerContext context = await http.GetContextAsync();
            string file = Path.Combine(models, Path.GetFileName(context.Request.Url.LocalPath));
            if (File.Exists(file))
            {
                context.Response.OutputStream.Write(File.ReadAllBytes(file));
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            context.Response.Close();
        }
    }
}
