// The start: builds the scene, runs its frames in real time and takes typed commands as a user's clicks.
// Settings: chat=<address:port> relay=<address:port> data=<folder>.
using System.Collections.Concurrent;
using System.Diagnostics;
using UnityEngine;

Dictionary<string, string> settings = args.Select(arg => arg.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair[1]);
Scene scene = new Scene(settings.GetValueOrDefault("chat", "127.0.0.1:6667"), settings.GetValueOrDefault("relay", "127.0.0.1:7777"),
    settings.GetValueOrDefault("data", "data"));
BlockingCollection<string> commands = new BlockingCollection<string>();
_ = Task.Run(() =>
{
    for (string line; (line = Console.ReadLine()) != null;)
    {
        commands.Add(line);
    }
    commands.Add("quit");
});
Stopwatch clock = Stopwatch.StartNew();
for (double last = 0, now; ; last = now)
{
    for (string command; commands.TryTake(out command);)
    {
        if (command == "quit")
        {
            return;
        }
        scene.Command(command);
    }
    Thread.Sleep(15);
    now = clock.Elapsed.TotalSeconds;
    Engine.Frame((float)(now - last));
}
