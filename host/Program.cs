// The start: plays Unity's part for the program's one scene. It builds the objects, components and serialized fields
// that the scene would hold, runs frames in real time and takes typed commands as a user's clicks.
// Settings: chat=<address:port> relay=<address:port> data=<folder>.
using System.Diagnostics;
using System.Reflection;
using MLAPI;
using MLAPI.Transports.UNET;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// Reads key=value settings from the arguments, builds the scene from them, then runs frames until
// told to stop. About every 15 ms it advances the engine by the real time elapsed. When a console
// line has arrived, it first hands that line to Scene.Command. Console input is read on a
// background task, so the frame loop never waits for typing. Scene's constructor wires the
// controller, chat, organizers, toaster and network manager together through their private
// serialized fields.
Dictionary<string, string> settings = args.Select(arg => arg.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair[1]);
// Absent settings take the defaults. An argument without '=' throws at the parse above, and so
// does a repeated key. A value may itself hold '=', since only the first one splits.
Scene scene = new(settings.GetValueOrDefault("chat", "127.0.0.1:6667"), settings.GetValueOrDefault("relay", "127.0.0.1:7777"),
  settings.GetValueOrDefault("data", "data"));
// Only one read is pending at a time, and a new one starts just after its result is used, so each
// typed line is handled once.
Task<string> command = Task.Run(Console.ReadLine);
Stopwatch clock = Stopwatch.StartNew();
// last starts at 0, so the first frame's delta covers the time since the clock started.
for (double last = 0, now; ; last = now)
{
  if (command.IsCompleted)
  {
    // ReadLine gives null at the end of input, which ends the program just like quit.
    if (command.Result is null or "quit")
    {
      return;
    }
    scene.Command(command.Result);
    command = Task.Run(Console.ReadLine);
  }
  // The pause sets the pace, at most about 66 frames a second, while the delta is measured: if a
  // pass takes 20 ms in all, the frame gets deltaTime 0.02.
  Thread.Sleep(15);
  now = clock.Elapsed.TotalSeconds;
  Engine.Frame((float)(now - last));
}

/// <summary>
/// Keeps the controls that Command presses; the constructor builds everything else and reaches it
/// only through the objects it wires together.
/// </summary>
public class Scene
{
  public StreamOverlayCompanionController controller;
  public Button twitchChatButton, directButton, connectButton, cancelButton;
  public InputField channelIpInput;
  public Transform toastParent;

  public Scene(string chatServer, string relay, string dataFolder)
  {
    // Reset removes every root object and clears the logs, the message handlers and the relay
    // flag, so each scene starts from an empty engine.
    Engine.Reset();
    Application.productName = "Stream Overlay Companion";
    Application.persistentDataPath = dataFolder;
    // Both addresses must be host:port. Without a colon the index throws, and a port that is not a
    // number throws FormatException.
    RelayTransport.RelayAddress = relay.Split(':')[0];
    RelayTransport.RelayPort = int.Parse(relay.Split(':')[1]);

    // Prefabs is deactivated before any template gets its scripts. AddComponent only wakes objects
    // active in the hierarchy, so templates never Awake, Start or Update. Copies made by
    // Instantiate keep the template's own active flag and wake under their new parent.
    GameObject prefabs = Child("Prefabs", null);
    prefabs.SetActive(false);
    GameObject toastPrefab = Child("Toast", prefabs, typeof(Toast));
    Child("Icon", toastPrefab, typeof(Image), typeof(LayoutElement)).GetComponent<LayoutElement>().preferredHeight = 48;
    Child("Text", Child("Body", toastPrefab), typeof(Text), typeof(LayoutElement));
    GameObject nameContainerPrefab = Child("NameContainer", prefabs), avatarDummyPrefab = Child("AvatarDummy", prefabs);
    List<GameObject> avatarPrefabs = [Child("AvatarCat", prefabs), Child("AvatarDog", prefabs)];

    // Each component wakes as it is added, so these Awake methods run here, before Serialize below
    // fills their fields. Start, on the first frame, is the first call that sees them set.
    GameObject companion = Child("Companion", null, typeof(StreamOverlayCompanionController), typeof(TwitchChat), typeof(ObjOrganizer), typeof(VRMOrganizer), typeof(Toaster));
    controller = companion.GetComponent<StreamOverlayCompanionController>();
    GameObject canvas = Child("Canvas", null), loginPanel = Child("LoginPanel", canvas);
    twitchChatButton = NewButton("TwitchChatTab", loginPanel, controller.OnClickTwitchChatTab);
    directButton = NewButton("DirectTab", loginPanel, controller.OnClickDirectTab);
    // The Direct tab's button starts gray, while the Twitch tab's keeps the default white.
    directButton.GetComponent<Image>().color = Color.gray;
    Text channelIpLabel = NewText("Label", loginPanel, "Channel");
    channelIpInput = Child("Input", loginPanel, typeof(InputField)).GetComponent<InputField>();
    Text channelIpPlaceholder = NewText("Placeholder", channelIpInput.gameObject, "Enter Channel Name");
    connectButton = NewButton("Connect", loginPanel, controller.ConnectToChatOrDirect);
    GameObject codePanel = Child("CodePanel", canvas);
    codePanel.SetActive(false);
    Text codeText = NewText("Code", codePanel, ""), codeTimer = NewText("Timer", codePanel, "");
    cancelButton = NewButton("Cancel", codePanel, controller.CancelCodeVerification);
    Transform nameCanvas = Child("Names", canvas).transform;
    toastParent = Child("Toasts", canvas).transform;

    // The player template sits under the inactive Prefabs object; each spawn from the server
    // copies it to a new active root object.
    Child("NetworkManager", null, typeof(NetworkManager), typeof(UNetTransport)).GetComponent<NetworkManager>().NetworkConfig.PlayerPrefab = Child("Player", prefabs, typeof(NetworkPlayer), typeof(NetworkPlayerController));
    TwitchChat chat = companion.GetComponent<TwitchChat>();
    ObjOrganizer objOrganizer = companion.GetComponent<ObjOrganizer>();
    VRMOrganizer vrmOrganizer = companion.GetComponent<VRMOrganizer>();
    // Each member name of the anonymous object must equal a private field of the target, so
    // renaming a local here changes which field it tries to set.
    Serialize(companion.GetComponent<Toaster>(), new { toastPrefab, toastParent });
    Serialize(chat, new { server = chatServer.Split(':')[0], port = int.Parse(chatServer.Split(':')[1]) });
    Serialize(controller, new
    {
      chat, nameCanvas, nameContainerPrefab, objOrganizer, vrmOrganizer, loginPanel, twitchChatButton, directButton, channelIpLabel,
      channelIpPlaceholder, channelIpInput, connectButton, codePanel, codeText, codeTimer, avatarDummyPrefab, avatarPrefabs
    });
  }

  public void Command(string line)
  {
    // Only the first space splits, so "type my channel" sets the input to "my channel", and "type"
    // alone empties it.
    string[] words = line.Split(' ', 2);
    switch (words[0])
    {
      case "twitch": twitchChatButton.Click(); break;
      case "direct": directButton.Click(); break;
      case "type": channelIpInput.text = words.Length > 1 ? words[1] : ""; break;
      case "connect": connectButton.Click(); break;
      case "cancel": cancelButton.Click(); break;
      case "toast": controller.TestToast(); break;
      // Presses the first child under the toast parent, the earliest toast still shown, as a
      // pointer press would; with no toasts it does nothing.
      case "dismiss": if (toastParent.childCount > 0) toastParent.GetChild(0).GetComponent<IPointerDownHandler>().OnPointerDown(new PointerEventData()); break;
      // Prints the tree of active objects with their components, then the GUI labels gathered in
      // the last frame.
      case "show": Console.Write(Engine.Render()); break;
      default: Console.WriteLine("twitch, direct, type <text>, connect, cancel, toast, dismiss, show, quit"); break;
    }
  }

  /// <summary>
  /// Components are added in the order given, each addition waking the object if it is active.
  /// </summary>
  private static GameObject Child(string name, GameObject parent, params Type[] components)
  {
    GameObject child = new(name, parent?.transform);
    Array.ForEach(components, type => child.AddComponent(type));
    return child;
  }

  private static Button NewButton(string name, GameObject parent, Action onClick)
  {
    Button button = Child(name, parent, typeof(Image), typeof(Button)).GetComponent<Button>();
    button.onClick = onClick;
    return button;
  }

  private static Text NewText(string name, GameObject parent, string text)
  {
    Text component = Child(name, parent, typeof(Text)).GetComponent<Text>();
    component.text = text;
    return component;
  }

  // Sets the serialized fields named as the values' members, as Unity's serializer does.
  private static void Serialize(object target, object fields)
  {
    foreach (PropertyInfo field in fields.GetType().GetProperties())
    {
      // GetField sees only non-public instance fields declared on the target's own type. A public
      // or missing field gives null, and SetValue then throws.
      target.GetType().GetField(field.Name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, field.GetValue(fields));
    }
  }
}
