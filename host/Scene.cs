// The start's scene: the objects, components and serialized fields that Unity's scene would hold, built in code,
// and the clicks a user makes, taken as typed commands.
using System.Reflection;
using MLAPI;
using MLAPI.Transports.UNET;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class Scene
{
    public StreamOverlayCompanionController controller;
    public Button twitchChatButton, directButton, connectButton, cancelButton;
    public InputField channelIpInput;
    public Transform toastParent;

    // chatServer and relay: "address:port"; dataFolder: Unity's persistentDataPath.
    public Scene(string chatServer, string relay, string dataFolder)
    {
        Engine.Reset();
        Application.productName = "Stream Overlay Companion";
        Application.persistentDataPath = dataFolder;
        RelayTransport.RelayAddress = relay.Split(':')[0];
        RelayTransport.RelayPort = int.Parse(relay.Split(':')[1]);

        // The prefabs, under an inactive root as assets are.
        GameObject prefabs = Child("Prefabs", null);
        prefabs.SetActive(false);
        GameObject toastPrefab = Child("Toast", prefabs, typeof(Toast));
        Child("Icon", toastPrefab, typeof(Image), typeof(LayoutElement)).GetComponent<LayoutElement>().preferredHeight = 48;
        Child("Text", Child("Body", toastPrefab), typeof(Text), typeof(LayoutElement));
        GameObject nameContainerPrefab = Child("NameContainer", prefabs), avatarDummyPrefab = Child("AvatarDummy", prefabs);
        List<GameObject> avatarPrefabs = [Child("AvatarCat", prefabs), Child("AvatarDog", prefabs)];

        GameObject canvas = Child("Canvas", null), loginPanel = Child("LoginPanel", canvas);
        twitchChatButton = NewButton("TwitchChatTab", loginPanel);
        directButton = NewButton("DirectTab", loginPanel);
        directButton.GetComponent<Image>().color = Color.gray;
        Text channelIpLabel = NewText("Label", loginPanel, "Channel");
        channelIpInput = Child("Input", loginPanel, typeof(InputField)).GetComponent<InputField>();
        Text channelIpPlaceholder = NewText("Placeholder", channelIpInput.gameObject, "Enter Channel Name");
        connectButton = NewButton("Connect", loginPanel);
        GameObject codePanel = Child("CodePanel", canvas);
        codePanel.SetActive(false);
        Text codeText = NewText("Code", codePanel, ""), codeTimer = NewText("Timer", codePanel, "");
        cancelButton = NewButton("Cancel", codePanel);
        Transform nameCanvas = Child("Names", canvas).transform;
        toastParent = Child("Toasts", canvas).transform;

        GameObject networkManager = Child("NetworkManager", null, typeof(NetworkManager), typeof(UNetTransport));
        networkManager.GetComponent<NetworkManager>().NetworkConfig.PlayerPrefab = Child("Player", prefabs, typeof(NetworkPlayer), typeof(NetworkPlayerController));
        GameObject companion = Child("Companion", null, typeof(StreamOverlayCompanionController), typeof(TwitchChat), typeof(ObjOrganizer), typeof(VRMOrganizer), typeof(Toaster));
        controller = companion.GetComponent<StreamOverlayCompanionController>();
        TwitchChat chat = companion.GetComponent<TwitchChat>();
        ObjOrganizer objOrganizer = companion.GetComponent<ObjOrganizer>();
        VRMOrganizer vrmOrganizer = companion.GetComponent<VRMOrganizer>();
        Serialize(companion.GetComponent<Toaster>(), new { toastPrefab, toastParent });
        Serialize(chat, new { server = chatServer.Split(':')[0], port = int.Parse(chatServer.Split(':')[1]) });
        Serialize(controller, new
        {
            chat, nameCanvas, nameContainerPrefab, objOrganizer, vrmOrganizer, loginPanel, twitchChatButton, directButton, channelIpLabel,
            channelIpPlaceholder, channelIpInput, connectButton, codePanel, codeText, codeTimer, avatarDummyPrefab, avatarPrefabs
        });
        twitchChatButton.onClick = controller.OnClickTwitchChatTab;
        directButton.onClick = controller.OnClickDirectTab;
        connectButton.onClick = controller.ConnectToChatOrDirect;
        cancelButton.onClick = controller.CancelCodeVerification;
    }

    public void Command(string line)
    {
        string[] words = line.Split(' ', 2);
        switch (words[0])
        {
            case "twitch": twitchChatButton.Click(); break;
            case "direct": directButton.Click(); break;
            case "type": channelIpInput.text = words.Length > 1 ? words[1] : ""; break;
            case "connect": connectButton.Click(); break;
            case "cancel": cancelButton.Click(); break;
            case "toast": controller.TestToast(); break;
            case "dismiss": if (toastParent.childCount > 0) toastParent.GetChild(0).GetComponent<IPointerDownHandler>().OnPointerDown(new PointerEventData()); break;
            case "show": Console.Write(Engine.Render()); break;
            default: Console.WriteLine("commands: twitch, direct, type <text>, connect, cancel, toast, dismiss, show, quit"); break;
        }
    }

    private static GameObject Child(string name, GameObject parent, params Type[] components)
    {
        GameObject child = new GameObject(name, parent?.transform);
        Array.ForEach(components, type => child.AddComponent(type));
        return child;
    }

    private static Button NewButton(string name, GameObject parent) => Child(name, parent, typeof(Image), typeof(Button)).GetComponent<Button>();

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
            target.GetType().GetField(field.Name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, field.GetValue(fields));
        }
    }
}
