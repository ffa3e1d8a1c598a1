/*
 * Each fact builds a temporary data folder, starts a chat server and an overlay server on free
 * loopback ports, and drives a Scene with typed commands and engine frames. It then checks the
 * rendered tree together with the Debug log. Timing is controlled only through Engine.Frame, so
 * the seconds in these tests are engine time, plus the small frames See adds while it polls.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public class JobTests : IDisposable
{
  /// <summary>
  /// xUnit makes a new instance per fact, so each fact gets its own folder, and Dispose deletes it
  /// with everything in it.
  /// </summary>
  private readonly string data = Directory.CreateTempSubdirectory().FullName;
  private Scene scene;
  private ChatServer chat;
  private OverlayServer overlay;

  public void Dispose() => Directory.Delete(data, true);

  /// <summary>
  /// Port 0 lets the OS pick a free port, and the listener is stopped before returning, so nothing
  /// answers at the address; the HTTP prefix, the unreachable chat and overlay at 372, and the dead
  /// download at 410 all use this.
  /// </summary>
  private static string FreeAddress()
  {
    TcpListener listener = new(IPAddress.Loopback, 0);
    listener.Start();
    string address = listener.LocalEndpoint.ToString();
    listener.Stop();
    return address;
  }

  private void Start(string avatarType = "CAT", bool streamer = true)
  {
    chat = new(new IPEndPoint(IPAddress.Loopback, 0));
    // Passing a null chat when streamer is false means the overlay never sees the confirmation and
    // never posts its address, which forces the relay path at 384.
    overlay = new(new IPEndPoint(IPAddress.Loopback, 0), $"http://{FreeAddress()}/", data, avatarType, streamer ? chat : null);
    scene = new(chat.EndPoint.ToString(), overlay.EndPoint.ToString(), data);
  }

  private void Commands(params string[] commands) => Array.ForEach(commands, scene.Command);

  /// <summary>
  /// Runs 50 frames per second of 0.02 s each, so Frames(13.5f) runs 675 frames.
  /// </summary>
  private static void Frames(float seconds)
  {
    for (int i = 0; i < seconds * 50; i++)
    {
      Engine.Frame(0.02f);
    }
  }

  /// <summary>
  /// Polls up to 1000 times, each sleeping 10 ms and advancing a 0.01 s frame, so about 10 s of
  /// both wall and engine time pass before the last assertion fails with the full shown text.
  /// </summary>
  private static void See(string pattern)
  {
    for (int i = 0; i < 1000 && !Regex.IsMatch(Shown(), pattern); i++)
    {
      Thread.Sleep(10);
      Engine.Frame(0.01f);
    }
    Assert.Matches(pattern, Shown());
  }

  private static string Shown()
  {
    // Debug.lines is read under its lock because the chat and overlay servers log from their own
    // tasks.
    lock (Debug.lines) return Engine.Render() + string.Join("\n", Debug.lines);
  }

  private string ConnectToChat()
  {
    Commands("type Streamer", "connect");
    See("CodePanel");
    // Takes the five capitals shown as the code, or gives "" when nothing matches.
    return Regex.Match(Engine.Render(), "Code Text \"([A-Z]{5})\"").Groups[1].Value;
  }

  private void Write(string path, string text)
  {
    // Paths here start with '/', so plain concatenation puts them under the data folder.
    Directory.CreateDirectory(Path.GetDirectoryName(data + path));
    File.WriteAllText(data + path, text);
  }

  [Fact]
  public void StartFindsTheLocalAvatarModelsAndShowsTheLogPath()
  {
    Write("/AvatarModels/robot/robot.obj", "v 0 0 0");
    Write("/AvatarModels/girl/girl.vrm", "glTF");
    Write("/AvatarModels/empty/readme.txt", "");
    Start();
    Engine.Frame(0.02f);
    Assert.Equal(["CAT", "DOG"], scene.controller.avatarPrefabMap.Keys);
    Assert.Equal(["robot", "girl"], scene.controller.avatarModelNameTypeMap.Keys);
    Assert.Equal(["OBJ", "VRM"], scene.controller.avatarModelNameTypeMap.Values);
    See("GUI: ../LocalLow/DefaultCompany/Stream Overlay Companion/Player.log");
  }

  [Fact]
  public void TabsSwitchColoursLabelAndPlaceholder()
  {
    Start();
    scene.Command("direct");
    See("TwitchChatTab Image RGBA\\(0.500.*\n.*DirectTab Image RGBA\\(1.000.*\n.*\"IP:Port\".*\n.*\n.*\"192.176.0.27:7777\"");
    scene.Command("twitch");
    See("TwitchChatTab Image RGBA\\(1.000.*\n.*DirectTab Image RGBA\\(0.500.*\n.*\"Channel\".*\n.*\n.*\"Enter Channel Name\"");
  }

  [Fact]
  public void ToastGrowsInAndGoesAfterFifteenSecondsOrOnAClick()
  {
    Start();
    scene.Command("toast");
    See("\"Testing the toaster!\" .* height 10");
    Frames(1);
    See("\"Testing the toaster!\" .* height 48");
    Frames(13.5f);
    Assert.Equal(1, scene.toastParent.childCount);
    Frames(0.6f);
    Commands("toast", "dismiss");
    Assert.Equal(0, scene.toastParent.childCount);
  }

  [Fact]
  public void CodeFromChatIsVerifiedThenTheAddressFromChatConnectsAndShowsTheViewer()
  {
    Start();
    string code = ConnectToChat();
    Assert.Matches("^(?!.*LoginPanel).*Timer Text \"20\" RGBA\\(0.000, 0.000, 0.000, 1.000\\) size 18.*connected to Twitch chat of Streamer", Engine.Render().Replace("\n", " "));
    // "ABC" is not five capitals, so only the second post is stored as alice's code.
    chat.Post("#streamer", "alice", "ABC");
    chat.Post("#streamer", "alice", code);
    See("Successfully verified code. You will try to connect as alice.");
    See("> alice successfully connected via Stream Overlay Companion.");
    See("connection data LinuxPlayer,alice(.|\n)*Welcome to the Stream Overlay server");
    See("Starting direct connection(.|\n)*Successfully connected to Stream Overlay server with client id 1");
    See("Player\n  AvatarCat");
    Frames(1);
    // The verification line must appear once, and no relay line may appear, even after another
    // second of frames.
    Assert.Single(Regex.Matches(Engine.Render(), "Successfully verified code|over relay"));
    overlay.Stop();
    See("LoginPanel(.|\n)*Disconnected from Stream Overlay server");
  }

  [Fact]
  public void TimerRunningOutOrCancelStopsTheChatAndBringsTheLoginPanelBack()
  {
    Start();
    ConnectToChat();
    // After 14.5 s of the 20 s timer the text reads "6", and the six further seconds at 360 pass
    // the 20 s.
    Frames(14.5f);
    See("Timer Text \"6\" RGBA\\(0.45.* size 26");
    Frames(6);
    Assert.Matches("^(?!.*CodePanel).*LoginPanel", Engine.Render().Replace("\n", " "));
    See("left");
    Debug.lines.Clear();
    ConnectToChat();
    scene.Command("cancel");
    See("^(?!(.|\n)*CodePanel)(.|\n)*LoginPanel(.|\n)*left");
  }

  [Fact]
  public void ChatThatCannotBeReachedIsTriedThreeTimes()
  {
    scene = new(FreeAddress(), FreeAddress(), data);
    scene.Command("connect");
    Frames(8.9f);
    See("Connect .* Button \\(not interactable\\)(.|\n)*attempt 1/3(.|\n)*attempt 2/3(.|\n)*attempt 3/3");
    // All three attempts fit in 8.9 s, and 0.2 s more makes the button interactable again.
    Frames(0.2f);
    Assert.DoesNotContain("not interactable", Engine.Render());
  }

  [Fact]
  public void WithoutAnAddressTheRelayIsUsedUndecodableDataStartsNothingALocalModelShows()
  {
    Write("/AvatarModels/girl/girl.vrm", "glTF");
    Start("girl", false);
    chat.Post("#streamer", "alice", ConnectToChat());
    See("Successfully verified code");
    // The '!' makes the iv part invalid Base64, which the test expects to surface as a
    // FormatException.
    chat.Post("#streamer", "streamer", "&bad! data");
    See("Decrypt: System.FormatException");
    See("Starting connection to Stream Overlay server over relay.");
    See("overlay: join room Streamer");
    See("Player\n  girl");
    Assert.DoesNotContain("Starting direct connection", Engine.Render());
  }

  [Fact]
  public void DirectConnectionShowsADownloadedAvatarAndRefusesBadInputAndResponses()
  {
    Write("/zip/robot.obj", "v 1 2 3");
    ZipFile.CreateFromDirectory(data + "/zip", data + "/ROBOT.zip");
    Start("ROBOT");
    // A missing port and a non-numeric port are both refused without starting any connection.
    Commands("direct", "type 127.0.0.1", "connect", "type 127.0.0.1:port", "connect");
    Assert.DoesNotContain("Starting", Engine.Render());
    Commands("type " + overlay.EndPoint, "connect");
    See("Player\n  AvatarDummy");
    See("Player\n  robot");
    Assert.True(File.Exists(data + "/AvatarModels/ROBOT/robot.obj"));
    // "../x" must be rejected as an avatar type before any download starts.
    overlay.SendNamed("avatarResponse", "../x?OBJ?http://127.0.0.1:1/x.zip");
    See("avatarType is not a valid file name: ../x");
    scene.controller.RequestAvatar("NONE", null);
    // No NONE.zip exists, so the overlay sends no response of its own; this forced response points
    // at a port where nothing listens, giving the fetch error, and the second request at 412 must
    // still reach the overlay.
    overlay.SendNamed("avatarResponse", $"NONE?OBJ?http://{FreeAddress()}/NONE.zip");
    See("FetchAvatar: model request error");
    scene.controller.RequestAvatar("NONE", null);
    See("requestAvatar NONE(.|\n)*requestAvatar NONE");
  }
}
