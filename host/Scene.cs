// The start's scene: the GameObjects, components and serialized fields that Unity's scene file would hold,
// built in code, and the clicks a user makes, taken as typed commands.
using System;
using System.Collections.Generic;
using System.Reflection;
using MLAPI;
using MLAPI.Transports.UNET;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class Scene
{
    public readonly StreamOverlayCompanionController controller;
    public readonly GameObject loginPanel, codePanel;
    public readonly Button twitchChatButton, directButton, connectButton, cancelButton;
    public readonly Text channelIpLabel, channelIpPlaceholder, codeText, codeTimer;
    public readonly InputField channelIpInput;
    public readonly Transform toastParent;

    // chatServer and relay: "address:port"; dataFolder: Unity's persistentDataPath.
    public Scene(string chatServer, string relay, string dataFolder)
    {
        Engine.Reset();
        Application.productName = "Stream Overlay Companion";
        Application.persistentDataPath = dataFolder;
        RelayTransport.RelayAddress = relay.Split(':')[0];
        RelayTransport.RelayPort = int.Parse(relay.Split(':')[1]);

        // Prefabs: kept under an inactive root, as assets are.
        Transform prefabs = Child("Prefabs", null).transform;
        prefabs.gameObject.SetActive(false);
        GameObject toastPrefab = Child("Toast", prefabs);
        toastPrefab.AddComponent<Toast>();
        Child("Icon", toastPrefab.transform).AddComponent<Image>().gameObject.AddComponent<LayoutElement>().preferredHeight = 48;
        Child("Text", Child("Body", toastPrefab.transform).transform).AddComponent<Text>().gameObject.AddComponent<LayoutElement>();
        GameObject nameContainerPrefab = Child("NameContainer", prefabs);
        GameObject avatarDummyPrefab = Child("AvatarDummy", prefabs);
        List<GameObject> avatarPrefabs = new List<GameObject> { Child("AvatarCat", prefabs), Child("AvatarDog", prefabs) };
        GameObject player = Child("Player", prefabs);
        player.AddComponent<NetworkPlayer>();
        player.AddComponent<NetworkPlayerController>();

        // The scene's objects, inactive until their fields are set.
        GameObject canvas = Child("Canvas", null);
        canvas.SetActive(false);
        loginPanel = Child("LoginPanel", canvas.transform);
        twitchChatButton = NewButton("TwitchChatTab", loginPanel);
        directButton = NewButton("DirectTab", loginPanel);
        directButton.GetComponent<Image>().color = Color.gray;
        channelIpLabel = NewText("Label", loginPanel, "Channel");
        channelIpInput = Child("Input", loginPanel.transform).AddComponent<InputField>();
        channelIpPlaceholder = NewText("Placeholder", channelIpInput.gameObject, "Enter Channel Name");
        connectButton = NewButton("Connect", loginPanel);
        codePanel = Child("CodePanel", canvas.transform);
        codePanel.SetActive(false);
        codeText = NewText("Code", codePanel, "");
        codeTimer = NewText("Timer", codePanel, "");
        cancelButton = NewButton("Cancel", codePanel);
        Transform nameCanvas = Child("Names", canvas.transform).transform;
        toastParent = Child("Toasts", canvas.transform).transform;

        GameObject networkManager = Child("NetworkManager", null);
        networkManager.SetActive(false);
        networkManager.AddComponent<NetworkManager>().NetworkConfig.PlayerPrefab = player;
        networkManager.AddComponent<UNetTransport>();

        GameObject companion = Child("Companion", null);
        companion.SetActive(false);
        controller = companion.AddComponent<StreamOverlayCompanionController>();
        TwitchChat chat = companion.AddComponent<TwitchChat>();
        ObjOrganizer objOrganizer = companion.AddComponent<ObjOrganizer>();
        VRMOrganizer vrmOrganizer = companion.AddComponent<VRMOrganizer>();
        Serialize(companion.AddComponent<Toaster>(), new { toastPrefab, toastParent });
        Serialize(chat, new { server = chatServer.Split(':')[0], port = int.Parse(chatServer.Split(':')[1]) });
        Serialize(controller, new
        {
            chat, nameCanvas, nameContainerPrefab, objOrganizer, vrmOrganizer, loginPanel, twitchChatButton, directButton,
            channelIpLabel, channelIpPlaceholder, channelIpInput, connectButton, codePanel, codeText, codeTimer, avatarDummyPrefab, avatarPrefabs
        });
        twitchChatButton.onClick = controller.OnClickTwitchChatTab;
        directButton.onClick = controller.OnClickDirectTab;
        connectButton.onClick = controller.ConnectToChatOrDirect;
        cancelButton.onClick = controller.CancelCodeVerification;
        canvas.SetActive(true);
        networkManager.SetActive(true);
        companion.SetActive(true);
    }

    // A typed command: the click or the typing a user does.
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
            case "dismiss":
                if (toastParent.childCount > 0)
                {
                    toastParent.GetChild(0).GetComponent<IPointerDownHandler>().OnPointerDown(new PointerEventData());
                }
                break;
            case "show": Console.Write(Engine.Render()); break;
            default: Console.WriteLine("commands: twitch, direct, type <text>, connect, cancel, toast, dismiss, show, quit"); break;
        }
    }

    private static GameObject Child(string name, Transform parent)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent);
        return child;
    }

    private static Button NewButton(string name, GameObject parent)
    {
        GameObject button = Child(name, parent.transform);
        button.AddComponent<Image>();
        return button.AddComponent<Button>();
    }

    private static Text NewText(string name, GameObject parent, string text)
    {
        Text component = Child(name, parent.transform).AddComponent<Text>();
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
