// The start: builds the scene, runs its frames in real time and takes typed commands as a user's clicks.
// Settings: chat=<address:port> relay=<address:port> data=<folder>.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine;

Dictionary<string, string> settings = args.Select(arg => arg.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair[1]);
Scene scene = new Scene(settings.GetValueOrDefault("chat", "127.0.0.1:6667"), settings.GetValueOrDefault("relay", "127.0.0.1:7777"),
    settings.GetValueOrDefault("data", "data"));
ConcurrentQueue<string> commands = new ConcurrentQueue<string>();
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        commands.Enqueue(line);
    }
    commands.Enqueue("quit");
}) { IsBackground = true }.Start();
Stopwatch clock = Stopwatch.StartNew();
double last = 0;
while (true)
{
    while (commands.TryDequeue(out string command))
    {
        if (command == "quit")
        {
            return;
        }
        scene.Command(command);
    }
    Thread.Sleep(15);
    double now = clock.Elapsed.TotalSeconds;
    Engine.Frame((float)(now - last));
    last = now;
}
