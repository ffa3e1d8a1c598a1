using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using Xunit;

// The jobs through the host's scene, with the servers' stand-ins on free loopback ports.
public class JobTests : IDisposable
{
    private readonly string data = Directory.CreateTempSubdirectory().FullName;
    private Scene scene;
    private ChatServer chat;
    private OverlayServer overlay;

    public void Dispose()
    {
        overlay?.Stop();
        Engine.Reset();
        Directory.Delete(data, true);
    }

    private static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // The servers (the overlay server in the chat as the streamer, or not), then the scene pointed at them.
    private void Start(string avatarType = "CAT", bool streamer = true)
    {
        Log.lines.Clear();
        chat = new ChatServer(new IPEndPoint(IPAddress.Loopback, 0));
        overlay = new OverlayServer(new IPEndPoint(IPAddress.Loopback, 0), "http://127.0.0.1:" + FreePort() + "/", data, avatarType, streamer ? chat : null);
        scene = new Scene(chat.EndPoint.ToString(), overlay.EndPoint.ToString(), data);
    }

    private static void Frames(float seconds)
    {
        for (float time = 0; time < seconds; time += 0.02f)
        {
            Engine.Frame(0.02f);
        }
    }

    // Frames of 10 ms in real time until the screen (or the log) shows the text, 10 s at the most.
    private static void RunUntil(string text)
    {
        for (int i = 0; i < 1000 && !Shows(text); i++)
        {
            Thread.Sleep(10);
            Engine.Frame(0.01f);
        }
        Assert.True(Shows(text), text);
    }

    private static bool Shows(string text) => (Engine.Render() + string.Join("\n", Debug.lines) + string.Join("\n", Log.lines)).Contains(text);

    private string ConnectToChat()
    {
        scene.Command("type Streamer");
        scene.Command("connect");
        RunUntil("CodePanel");
        return Regex.Match(Engine.Render(), "Code Text \"([A-Z]{5})\"").Groups[1].Value;
    }

    [Fact]
    public void StartFindsTheLocalAvatarModelsAndShowsTheLogPath()
    {
        string models = Path.Combine(data, "AvatarModels");
        Directory.CreateDirectory(Path.Combine(models, "robot"));
        Directory.CreateDirectory(Path.Combine(models, "girl"));
        Directory.CreateDirectory(Path.Combine(models, "empty"));
        File.WriteAllText(Path.Combine(models, "robot", "robot.obj"), "v 0 0 0");
        File.WriteAllText(Path.Combine(models, "girl", "girl.vrm"), "glTF");
        Start();
        Engine.Frame(0.02f);
        Assert.Equal(["CAT", "DOG"], scene.controller.avatarPrefabMap.Keys);
        Assert.Equal(["robot", "girl"], scene.controller.avatarModelNameTypeMap.Keys);
        Assert.Equal(["OBJ", "VRM"], scene.controller.avatarModelNameTypeMap.Values);
        Assert.Contains("GUI: ../LocalLow/DefaultCompany/Stream Overlay Companion/Player.log", Engine.Render());
    }

    [Fact]
    public void TabsSwitchColoursLabelAndPlaceholder()
    {
        Start();
        scene.Command("direct");
        Assert.Contains("TwitchChatTab Image RGBA(0.500", Engine.Render());
        Assert.Contains("DirectTab Image RGBA(1.000", Engine.Render());
        Assert.Contains("Label Text \"IP:Port\"", Engine.Render());
        Assert.Contains("Placeholder Text \"192.176.0.27:7777\"", Engine.Render());
        scene.Command("twitch");
        Assert.Contains("TwitchChatTab Image RGBA(1.000", Engine.Render());
        Assert.Contains("DirectTab Image RGBA(0.500", Engine.Render());
        Assert.Contains("Label Text \"Channel\"", Engine.Render());
        Assert.Contains("Placeholder Text \"Enter Channel Name\"", Engine.Render());
    }

    [Fact]
    public void ToastGrowsInAndGoesAfterFifteenSecondsOrOnAClick()
    {
        Start();
        scene.Command("toast");
        Toast toast = scene.toastParent.GetChild(0).GetComponent<Toast>();
        Assert.Contains("Text \"Testing the toaster!\" RGBA(0.000, 0.000, 0.000, 1.000) size 14 height 10", Engine.Render());
        Frames(1);
        Assert.True(toast.grown);
        Assert.Contains("Text \"Testing the toaster!\" RGBA(0.000, 0.000, 0.000, 1.000) size 14 height 48", Engine.Render());
        toast.SetToastWithSecondaryKey("icon", "Main", "Second");
        Assert.Contains("Text \"Main\nSecond\"", Engine.Render());
        Frames(13.5f);
        Assert.Equal(1, scene.toastParent.childCount);
        Frames(0.6f);
        Assert.Equal(0, scene.toastParent.childCount);
        scene.Command("toast");
        scene.Command("dismiss");
        Assert.Equal(0, scene.toastParent.childCount);
    }

    [Fact]
    public void CodeFromChatIsVerifiedThenTheAddressFromChatConnectsAndShowsTheViewer()
    {
        Start();
        string code = ConnectToChat();
        Assert.Contains("Successfully connected to Twitch chat of Streamer", Engine.Render());
        Assert.Contains("Timer Text \"20\" RGBA(0.000, 0.000, 0.000, 1.000) size 18", Engine.Render());
        Assert.DoesNotContain("LoginPanel", Engine.Render());
        chat.Post("#streamer", "alice", "ABC");
        chat.Post("#streamer", "alice", code);
        RunUntil("Successfully verified code. You will try to connect as alice.");
        Frames(0.1f);
        Assert.Single(Regex.Matches(Engine.Render(), "Successfully verified code"));
        RunUntil("> alice successfully connected via Stream Overlay Companion.");
        RunUntil("Successfully connected to Stream Overlay server with client id 1");
        Assert.Contains("overlay: connection data LinuxPlayer,alice", Log.lines);
        Assert.Contains("Starting direct connection to Stream Overlay server.", Engine.Render());
        Assert.Contains("Welcome to the Stream Overlay server", Debug.lines);
        RunUntil("Player\n  AvatarCat");
        Frames(1);
        Assert.DoesNotContain("over relay", Engine.Render());
        overlay.Stop();
        RunUntil("Disconnected from Stream Overlay server");
        Assert.Contains("LoginPanel", Engine.Render());
    }

    [Fact]
    public void TimerRunningOutOrCancelStopsTheChatAndBringsTheLoginPanelBack()
    {
        Start();
        ConnectToChat();
        Frames(14.5f);
        Assert.Contains("Timer Text \"6\" RGBA(0.45", Engine.Render());
        Assert.Contains("size 26", Engine.Render());
        Frames(6);
        Assert.Contains("LoginPanel", Engine.Render());
        Assert.DoesNotContain("CodePanel", Engine.Render());
        RunUntil("left");
        Log.lines.Clear();
        ConnectToChat();
        scene.Command("cancel");
        Assert.Contains("LoginPanel", Engine.Render());
        RunUntil("left");
    }

    [Fact]
    public void ChatThatCannotBeReachedIsTriedThreeTimes()
    {
        scene = new Scene("127.0.0.1:" + FreePort(), "127.0.0.1:1", data);
        scene.Command("connect");
        Assert.Contains("Connect Image RGBA(1.000, 1.000, 1.000, 1.000) Button (not interactable)", Engine.Render());
        Frames(8.9f);
        Assert.Contains("(attempt 3/3)", Engine.Render());
        Assert.Contains("(attempt 1/3)", Engine.Render());
        Assert.Contains("Button (not interactable)", Engine.Render());
        Frames(0.2f);
        Assert.DoesNotContain("not interactable", Engine.Render());
    }

    [Fact]
    public void WithoutAnAddressFromChatTheRelayIsUsedAndUndecodableDataStartsNothing()
    {
        Start(streamer: false);
        string code = ConnectToChat();
        chat.Post("#streamer", "alice", code);
        RunUntil("Successfully verified code");
        chat.Post("#streamer", "streamer", "&bad! data");
        RunUntil("Decrypt: System.FormatException");
        Assert.DoesNotContain("Starting direct connection", Engine.Render());
        RunUntil("Starting connection to Stream Overlay server over relay.");
        RunUntil("overlay: join room Streamer");
    }

    [Fact]
    public void DirectConnectionNeedsAddressAndPort()
    {
        Start();
        scene.Command("direct");
        scene.Command("type 127.0.0.1");
        scene.Command("connect");
        scene.Command("type 127.0.0.1:port");
        scene.Command("connect");
        Assert.DoesNotContain("Starting", Engine.Render());
        scene.Command("type " + overlay.EndPoint);
        scene.Command("connect");
        RunUntil("Successfully connected to Stream Overlay server with client id 1");
        Assert.DoesNotContain("CodePanel", Engine.Render());
    }

    [Fact]
    public void MissingAvatarIsDownloadedAndShownAndBadResponsesAreRefused()
    {
        using (ZipArchive zip = ZipFile.Open(Path.Combine(data, "ROBOT.zip"), ZipArchiveMode.Create))
        {
            using StreamWriter obj = new StreamWriter(zip.CreateEntry("robot.obj").Open());
            obj.Write("v 1 2 3");
        }
        Start("ROBOT");
        scene.Command("direct");
        scene.Command("type " + overlay.EndPoint);
        scene.Command("connect");
        RunUntil("Player\n  AvatarDummy");
        RunUntil("Player\n  robot");
        Assert.True(File.Exists(Path.Combine(data, "AvatarModels", "ROBOT", "robot.obj")));
        overlay.SendNamed("avatarResponse", "../x?OBJ?http://127.0.0.1:1/x.zip");
        RunUntil("avatarType is not a valid file name: ../x");
        overlay.SendNamed("avatarResponse", "NONE?OBJ?http://127.0.0.1:" + FreePort() + "/NONE.zip");
        RunUntil("FetchAvatar: model request error");
        Assert.False(Directory.Exists(Path.Combine(data, "x")));
    }

    [Fact]
    public void LocalVrmAvatarIsLoadedAndShown()
    {
        Directory.CreateDirectory(Path.Combine(data, "AvatarModels", "GIRL"));
        File.WriteAllText(Path.Combine(data, "AvatarModels", "GIRL", "girl.vrm"), "glTF");
        Start("GIRL");
        scene.Command("direct");
        scene.Command("type " + overlay.EndPoint);
        scene.Command("connect");
        RunUntil("Player\n  girl");
        Assert.DoesNotContain("overlay: requestAvatar", Log.lines);
    }
}
