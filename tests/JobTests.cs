using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using Xunit;

// One test a job, through the host's scene, with the servers' stand-ins on free loopback ports.
public class JobTests : IDisposable
{
    private readonly string data = Directory.CreateTempSubdirectory().FullName;
    private Scene scene;

    public JobTests()
    {
        scene = new Scene("127.0.0.1:" + FreePort(), "127.0.0.1:" + FreePort(), data);
    }

    public void Dispose()
    {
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

    private static void Frames(float seconds, float deltaTime = 0.02f)
    {
        for (float time = 0; time < seconds; time += deltaTime)
        {
            Engine.Frame(deltaTime);
        }
    }

    // Frames of 10 ms in real time until done, 10 s at the most.
    private static void RunUntil(Func<bool> done)
    {
        for (int i = 0; i < 1000 && !done(); i++)
        {
            Thread.Sleep(10);
            Engine.Frame(0.01f);
        }
        Assert.True(done());
    }

    [Fact]
    public void StartFindsTheLocalAvatarModelsAndShowsTheLogPath()
    {
        string models = Path.Combine(data, "AvatarModels");
        Directory.CreateDirectory(Path.Combine(models, "robot"));
        Directory.CreateDirectory(Path.Combine(models, "girl"));
        Directory.CreateDirectory(Path.Combine(models, "empty"));
        File.WriteAllText(Path.Combine(models, "robot", "robot.obj"), "v 0 0 0\n");
        File.WriteAllText(Path.Combine(models, "girl", "girl.vrm"), "glTF");
        scene = new Scene("127.0.0.1:1", "127.0.0.1:1", data);
        Engine.Frame(0.02f);
        Assert.Equal(new[] { "CAT", "DOG" }, scene.controller.avatarPrefabMap.Keys);
        Assert.Equal(2, scene.controller.avatarModelNameTypeMap.Count);
        Assert.Equal("OBJ", scene.controller.avatarModelNameTypeMap["robot"]);
        Assert.Equal("VRM", scene.controller.avatarModelNameTypeMap["girl"]);
        Assert.Equal(Path.Combine(models, "girl"), scene.controller.avatarModelNamePathMap["girl"]);
        Assert.Contains("GUI: ../LocalLow/DefaultCompany/Stream Overlay Companion/Player.log", Engine.Render());
    }

    [Fact]
    public void TabsSwitchColoursLabelAndPlaceholder()
    {
        scene.Command("direct");
        Assert.Equal("IP:Port", scene.channelIpLabel.text);
        Assert.Equal("192.176.0.27:7777", scene.channelIpPlaceholder.text);
        Assert.Equal(Color.white, scene.directButton.GetComponent<UnityEngine.UI.Image>().color);
        Assert.Equal(Color.gray, scene.twitchChatButton.GetComponent<UnityEngine.UI.Image>().color);
        scene.Command("twitch");
        Assert.Equal("Channel", scene.channelIpLabel.text);
        Assert.Equal("Enter Channel Name", scene.channelIpPlaceholder.text);
        Assert.Equal(Color.gray, scene.directButton.GetComponent<UnityEngine.UI.Image>().color);
        Assert.Equal(Color.white, scene.twitchChatButton.GetComponent<UnityEngine.UI.Image>().color);
    }

    [Fact]
    public void ToastGrowsInAndGoesAfterFifteenSecondsOrOnAClick()
    {
        scene.Command("toast");
        Toast toast = scene.toastParent.GetChild(0).GetComponent<Toast>();
        Assert.Contains("Text \"Testing the toaster!\"", Engine.Render());
        Frames(1);
        Assert.True(toast.grown);
        Assert.Equal(48, toast.transform.GetChild(1).GetChild(0).GetComponent<UnityEngine.UI.LayoutElement>().preferredHeight);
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
}
