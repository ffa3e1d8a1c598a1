// Stand-ins for the servers the companion talks to: Twitch chat and the Stream Overlay server with its relay.
// Settings: chat=<address:port> overlay=<address:port> http=<URL prefix> models=<folder> avatar=<avatar type>.
// A line typed here, "name: text", is posted to the chat's channels as that viewer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

Dictionary<string, string> settings = args.Select(arg => arg.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair[1]);
ChatServer chat = new ChatServer(IPEndPoint.Parse(settings.GetValueOrDefault("chat", "127.0.0.1:6667")));
new OverlayServer(IPEndPoint.Parse(settings.GetValueOrDefault("overlay", "127.0.0.1:7777")), settings.GetValueOrDefault("http", "http://127.0.0.1:8080/"),
    settings.GetValueOrDefault("models", "models"), settings.GetValueOrDefault("avatar", "CAT"), chat);
string line;
while ((line = Console.ReadLine()) != null)
{
    int colon = line.IndexOf(": ");
    if (colon > 0)
    {
        chat.Channels().ForEach(channel => chat.Post(channel, line.Substring(0, colon), line.Substring(colon + 2)));
    }
}

public static class Log
{
    public static readonly List<string> lines = new List<string>();

    public static void Write(string line)
    {
        lock (lines)
        {
            lines.Add(line);
        }
        Console.WriteLine(line);
    }
}
