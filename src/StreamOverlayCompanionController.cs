/*
 * Runs the viewer side of a stream overlay. In channel mode it connects to that channel's chat and
 * shows a random five-letter code that the viewer must post there before a countdown ends. A
 * matching chat line records the poster's name. Then either an '&'-prefixed encrypted server
 * address arrives and is decrypted with the code for a direct connection, or after one second the
 * client connects over the relay and joins a room named after the channel. Once connected, avatar
 * models are loaded from disk or requested from the server and downloaded, while per-name waiting
 * lists hold viewers until their model is ready.
 */
using MLAPI;
using MLAPI.Connection;
using MLAPI.Messaging;
using MLAPI.Serialization;
using MLAPI.Serialization.Pooled;
using MLAPI.Transports;
using MLAPI.Transports.UNET;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using System.Linq;

/// <summary>
/// Start must run before any avatar lookup, because it fills the name, path and type maps through
/// the organizers' callbacks. All other state changes come from UI buttons, chat callbacks and
/// network callbacks.
/// </summary>
public class StreamOverlayCompanionController : MonoBehaviour
{
    [SerializeField] private TwitchChat chat;
    [SerializeField] private Transform nameCanvas;
    [SerializeField] private GameObject nameContainerPrefab;
    [SerializeField] private ObjOrganizer objOrganizer;
    [SerializeField] private VRMOrganizer vrmOrganizer;
    [SerializeField] private GameObject loginPanel;
    [SerializeField] private Button twitchChatButton;
    [SerializeField] private Button directButton;
    [SerializeField] private Text channelIpLabel;
    [SerializeField] private Text channelIpPlaceholder;
    [SerializeField] private InputField channelIpInput;
    [SerializeField] private Button connectButton;

    [SerializeField] private GameObject codePanel;
    [SerializeField] private Text codeText;
    [SerializeField] private Text codeTimer;

    [SerializeField] private GameObject avatarDummyPrefab;

    [SerializeField] private List<GameObject> avatarPrefabs;
    /// <summary>
    /// Keyed by prefab name with "Avatar" removed and upper-cased, so a prefab named CatAvatar is
    /// stored under CAT.
    /// </summary>
    public Dictionary<string, GameObject> avatarPrefabMap = new Dictionary<string, GameObject>();
    /// <summary>
    /// Maps a model's name (the last path segment) to its full path. It is filled by the disk scan
    /// at start and by downloads in FetchAvatar.
    /// </summary>
    public Dictionary<string, string> avatarModelNamePathMap = new Dictionary<string, string>();
    /// <summary>
    /// Model type for each name, as reported by the organizer or the server. GetModelForAvatar
    /// treats exactly "VRM" as VRM and any other value as OBJ.
    /// </summary>
    public Dictionary<string, string> avatarModelNameTypeMap = new Dictionary<string, string>();
    /// <summary>
    /// Viewers waiting for a local model to finish loading. An entry lives from GetModelForAvatar
    /// until OnAvatarModelLoaded removes it.
    /// </summary>
    public Dictionary<string, List<NetworkPlayerController>> avatarModelNamesViewersWaitingFor = new Dictionary<string, List<NetworkPlayerController>>();
    /// <summary>
    /// Cache that makes each model's data load from the data organizer at most once.
    /// </summary>
    public Dictionary<string, StreamOverlayAvatarModelData> avatarModelNameDataMap = new Dictionary<string, StreamOverlayAvatarModelData>();
    /// <summary>
    /// Viewers waiting for a model that must be fetched from the server. The first request for a
    /// type sends the message, and later requests only join the list.
    /// </summary>
    public Dictionary<string, List<NetworkPlayerController>> avatarTypesViewersWaitingFor = new Dictionary<string, List<NetworkPlayerController>>();

    private string logPath;

    /// <summary>
    /// True while the channel tab is selected. It decides whether Connect starts the chat code flow
    /// or a direct IP:Port connection.
    /// </summary>
    private bool isInputChannel = true;

    private StreamOverlayDataOrganizer dataOrganizer;
    private StreamOverlayDataOrganizer DataOrganizer
    {
        get
        {
            if (dataOrganizer == null)
            {
                dataOrganizer = new StreamOverlayDataOrganizer();
            }
            return dataOrganizer;
        }
    }

    /// <summary>
    /// Chat connection is tried up to three times, three seconds apart, so if no attempt succeeds
    /// the Connect button comes back after nine seconds.
    /// </summary>
    private float chatReconnectTime = 3;
    private float chatReconnectMaxAttempts = 3;
    /// <summary>
    /// Codes use only these 26 letters, and GenerateCode's rejection bound depends on this length.
    /// </summary>
    private static string codeChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    /// <summary>
    /// A cryptographic generator shared by all instances.
    /// </summary>
    private static readonly RandomNumberGenerator codeRandom = RandomNumberGenerator.Create();
    private string code;
    private static int codeLength = 5;
    /// <summary>
    /// Seconds the viewer has to post the code in chat before the login panel returns.
    /// </summary>
    private static int codeTime = 20;
    /// <summary>
    /// Empty until a chat message matches the code. While it is empty, '&amp;' messages are
    /// ignored; its value is sent to the server in the connection data.
    /// </summary>
    private string ownViewerName = "";

    /// <summary>
    /// Seconds to wait after verification for an encrypted address before falling back to the
    /// relay.
    /// </summary>
    private float waitForServerIPTime = 1;

    private Coroutine codeTimerCoroutine;
    private Coroutine connectChatCoroutine;
    /// <summary>
    /// Kept so that a new verification or a received address can stop a pending relay fallback.
    /// </summary>
    private Coroutine waitForServerIPOrUseRelayCoroutine;

    public void Start()
    {
        // Dictionary.Add throws on a duplicate key, so two prefabs that reduce to the same
        // upper-cased name stop Start here.
        foreach (GameObject prefab in avatarPrefabs)
        {
            avatarPrefabMap.Add(prefab.name.Replace("Avatar", "").ToUpper(), prefab);
        }
        // Builds the log path shown by OnGUI by going up one folder from the AppData variable into
        // LocalLow.
        logPath = UtilString.CombinePaths(Environment.GetEnvironmentVariable("AppData"), "..", "LocalLow", Application.companyName, Application.productName, "Player.log");
        NetworkManager.Singleton.OnClientConnectedCallback += OnClientConnected;
        NetworkManager.Singleton.OnClientDisconnectCallback += OnClientDisconnected;
        string basePath = StreamOverlayDataOrganizer.GetAvatarModelBasePath();
        // Both organizers scan the same base folder and report through the same callback, each
        // tagging its names with its own model type.
        objOrganizer.CheckForAvatarModels(basePath, OnAvatarModelNamesLoaded);
        vrmOrganizer.CheckForAvatarModels(basePath, OnAvatarModelNamesLoaded);
    }

    public void OnAvatarModelNamesLoaded(List<string> avatarModelPaths, string modelType)
    {
        foreach (string avatarModelPath in avatarModelPaths)
        {
            // The name is everything after the last directory separator. A path with no separator
            // is used whole, because LastIndexOf returns -1 and the cut starts at 0.
            string avatarModelName = avatarModelPath.Substring(avatarModelPath.LastIndexOf(Path.DirectorySeparatorChar) + 1);
            // Add throws if an OBJ model and a VRM model share a name, since both organizers feed
            // these maps.
            avatarModelNamePathMap.Add(avatarModelName, avatarModelPath);
            avatarModelNameTypeMap.Add(avatarModelName, modelType);
        }
    }

    /// <summary>
    /// Registers the viewer as waiting for this model, makes sure the model's data is cached, then
    /// hands loading to the organizer for its type. OnAvatarModelLoaded later calls SetAvatar on
    /// every waiting viewer. An unknown name throws at the type map lookup.
    /// </summary>
    public GameObject GetModelForAvatar(string avatarModelName, NetworkPlayerController viewer)
    {
        List<NetworkPlayerController> viewersWaitingFor;
        if (avatarModelNamesViewersWaitingFor.ContainsKey(avatarModelName))
        {
            viewersWaitingFor = avatarModelNamesViewersWaitingFor[avatarModelName];
        }
        else
        {
            viewersWaitingFor = new List<NetworkPlayerController>();
            avatarModelNamesViewersWaitingFor.Add(avatarModelName, viewersWaitingFor);
        }
        // A viewer that asks twice is listed once, so SetAvatar reaches it only once per load.
        if (!viewersWaitingFor.Contains(viewer))
        {
            viewersWaitingFor.Add(viewer);
        }
        string modelType = avatarModelNameTypeMap[avatarModelName];
        // Unity runs a coroutine up to its first yield inside StartCoroutine, so the data is
        // cached before GetModel is called.
        StartCoroutine(CheckForAvatarModelDataCoroutine(avatarModelName, modelType));
        if ("VRM".Equals(modelType))
        {
            return vrmOrganizer.GetModel(avatarModelNamePathMap[avatarModelName], OnAvatarModelLoaded);
        }
        else
        {
            return objOrganizer.GetModel(avatarModelNamePathMap[avatarModelName], OnAvatarModelLoaded);
        }
    }

    /// <summary>
    /// Loads the model's data only when the name is not cached yet. A null result is replaced by
    /// default data, so the cached value is not null.
    /// </summary>
    private IEnumerator CheckForAvatarModelDataCoroutine(string avatarModelName, string modelType)
    {
        if (!avatarModelNameDataMap.ContainsKey(avatarModelName))
        {
            StreamOverlayAvatarModelData data = DataOrganizer.LoadAvatarModelData(avatarModelName, modelType);
            if (data == null)
            {
                data = new StreamOverlayAvatarModelData();
            }
            avatarModelNameDataMap[avatarModelName] = data;
        }
        yield return -1;
    }

    /// <summary>
    /// Organizer callback. It derives the name from the path the same way as
    /// OnAvatarModelNamesLoaded, so the name matches the key GetModelForAvatar used.
    /// </summary>
    public void OnAvatarModelLoaded(string avatarModelPath, GameObject model)
    {
        string avatarModelName = avatarModelPath.Substring(avatarModelPath.LastIndexOf(Path.DirectorySeparatorChar) + 1);
        // The indexer throws if there is no viewer list for the name, for example if this callback
        // runs twice for one load.
        List<NetworkPlayerController> viewersWaitingFor = avatarModelNamesViewersWaitingFor[avatarModelName];
        foreach (NetworkPlayerController viewer in viewersWaitingFor)
        {
            viewer.SetAvatar(avatarModelName);
        }
        viewersWaitingFor.Clear();
        // Removing the entry lets a later GetModelForAvatar for the same name start a new wait
        // list.
        avatarModelNamesViewersWaitingFor.Remove(avatarModelName);
    }

    private void OnGUI()
    {
        // Drawn on every GUI pass in a 600x300 area at the top left, so the player can find the
        // log.
        GUILayout.BeginArea(new Rect(10, 10, 600, 300));
        GUILayout.Label("You can find the log file here:");
        GUILayout.Label(logPath);
        GUILayout.EndArea();
    }

    /// <summary>
    /// Switches the login form to channel mode. Only the labels, the tab colours and the mode flag
    /// change.
    /// </summary>
    public void OnClickTwitchChatTab()
    {
        directButton.GetComponent<Image>().color = Color.gray;
        twitchChatButton.GetComponent<Image>().color = Color.white;
        channelIpLabel.text = "Channel";
        channelIpPlaceholder.text = "Enter Channel Name";
        isInputChannel = true;
    }

    /// <summary>
    /// Switches to direct mode, where ConnectToNetworkServer parses the input as IP:Port.
    /// </summary>
    public void OnClickDirectTab()
    {
        twitchChatButton.GetComponent<Image>().color = Color.gray;
        directButton.GetComponent<Image>().color = Color.white;
        channelIpLabel.text = "IP:Port";
        channelIpPlaceholder.text = "192.176.0.27:7777";
        isInputChannel = false;
    }

    public void ConnectToChatOrDirect()
    {
        if (isInputChannel)
        {
            // The button stays disabled until a chat attempt succeeds or all attempts run out.
            connectButton.interactable = false;
            // A fresh code is made before connecting, because it is passed to StartChat and later
            // serves as the decryption key.
            GenerateCode();
            connectChatCoroutine = StartCoroutine(ConnectChatCoroutine());
        }
        else
        {
            ConnectToNetworkServer(channelIpInput.text);
        }
    }

    /// <summary>
    /// Stops the retry loop so no further StartChat calls are made, then swaps to the code panel
    /// and starts the countdown. ownViewerName is cleared, so '&amp;' messages are not acted on
    /// until the new code is posted.
    /// </summary>
    public void OnChatConnected()
    {
        Debug.Log("OnChatConnected");
        Toaster.Toast("Successfully connected to Twitch chat of " + channelIpInput.text);
        if (connectChatCoroutine != null)
        {
            StopCoroutine(connectChatCoroutine);
            connectChatCoroutine = null;
            connectButton.interactable = true;
        }
        loginPanel.SetActive(false);
        codePanel.SetActive(true);
        codeText.text = code;
        ownViewerName = "";
        codeTimerCoroutine = StartCoroutine(CodeTimerCoroutine());
    }

    private IEnumerator ConnectChatCoroutine()
    {
        // Each attempt calls StartChat again and then waits chatReconnectTime. OnChatConnected
        // stops this coroutine on success, so the line after the loop runs only when every attempt
        // passed without a connection.
        for (int attempt = 0; attempt < chatReconnectMaxAttempts; ++attempt)
        {
            Toaster.Toast("Trying to connect to Twitch chat of " + channelIpInput.text + " (attempt " + (attempt+1) + "/" + chatReconnectMaxAttempts + ")");
            chat.StartChat(channelIpInput.text, code, OnChatConnected, OnMessageReceived);            
            yield return new WaitForSeconds(chatReconnectTime);
        }
        connectButton.interactable = true;
    }

    /// <summary>
    /// Counts down from codeTime once per frame. If it reaches zero without a code match, it stops
    /// the chat and restores the login panel.
    /// </summary>
    private IEnumerator CodeTimerCoroutine()
    {
        float time = codeTime;
        SetTimer(time);
        while(time > 0)
        {
            // yield return 0 resumes on the next frame, so Time.deltaTime is that frame's
            // duration.
            yield return 0;
            time -= Time.deltaTime;
            SetTimer(time);
        }
        OnTimerRanOut();
    }

    private void OnTimerRanOut()
    {
        chat.StopChat();
        loginPanel.SetActive(true);
        codePanel.SetActive(false);
    }

    public void CancelCodeVerification()
    {
        // Stops the countdown first, so the coroutine cannot call OnTimerRanOut a second time
        // later.
        if (codeTimerCoroutine != null)
        {
            StopCoroutine(codeTimerCoroutine);
            codeTimerCoroutine = null;
        }
        OnTimerRanOut();
    }

    private void SetTimer(float time)
    {
        // half is 10 by integer division. From 20 seconds down to 10 the text is black; below that
        // it blends toward red, so 5 seconds gives halfway between red and black and 0 gives red.
        // Font size grows from 18 at 20 seconds to 24 at 10 and 30 at 0. The shown number is
        // rounded up, so 4.2 shows 5.
        int half = codeTime / 2;
        if (time >= half)
        {
            codeTimer.color = Color.black;
        }
        else
        {
            codeTimer.color = Color.Lerp(Color.red, Color.black, time / half);
        }
        codeTimer.fontSize = (int) (18 + (1 - time / codeTime) * 12);
        codeTimer.text = Mathf.Ceil(time).ToString();
    }

    /// <summary>
    /// Handles chat lines during login. An exact match of the code verifies the poster; a later
    /// line starting with '&amp;' is read as an encrypted server address for that viewer.
    /// </summary>
    public void OnMessageReceived(string viewerName, string message)
    {
        if (code.Equals(message))
        {
            Debug.Log("OnCodeVerified for " + viewerName);
            codePanel.SetActive(false);
            chat.SendChatMessage(viewerName + " successfully connected via Stream Overlay Companion.");
            // The poster's chat name becomes the viewer name sent with the connection data.
            ownViewerName = viewerName;
            if (codeTimerCoroutine != null)
            {
                StopCoroutine(codeTimerCoroutine);
                codeTimerCoroutine = null;
            }
            Toaster.Toast("Successfully verified code. You will try to connect as " + ownViewerName + ".");
            if (waitForServerIPOrUseRelayCoroutine != null)
            {
                StopCoroutine(waitForServerIPOrUseRelayCoroutine);
            }
            // Any earlier fallback is stopped first so only one relay timer runs. If no address
            // arrives within waitForServerIPTime, the client connects over the relay.
            waitForServerIPOrUseRelayCoroutine = StartCoroutine(WaitForServerIPOrUseRelayCoroutine());
        }
        else if (message[0] == '&' && ownViewerName != "")
        {
            Toaster.Toast("Received connection data for Stream Overlay server.");
            message = message.Substring(1);
            Debug.Log(message);
            // After the '&', two parts are expected, separated by a space. The search starts at
            // index 1, so a leading space is not taken as the separator; with no space, space
            // becomes 0 and the message is dropped.
            int space = message.IndexOf(" ", 1) + 1;
            if (space < 1)
            {
                return;
            }
            string iv = message.Substring(0, space);
            Debug.Log(iv);
            string cipher = message.Substring(space);
            Debug.Log(cipher);
            string decrypted;
            try
            {
                // Decrypted with the current code as key. A FormatException drops the message
                // without connecting.
                decrypted = DUCK.Crypto.SimpleAESEncryption.Decrypt(iv, cipher, code);
            }
            catch (FormatException e)
            {
                Debug.Log("Decrypt: " + e);
                return;
            }
            Debug.Log("!!! " + ownViewerName + " !!! " + decrypted);
            // Cancels the relay fallback so that the relay path does not also start.
            if (waitForServerIPOrUseRelayCoroutine != null)
            {
                StopCoroutine(waitForServerIPOrUseRelayCoroutine);
                waitForServerIPOrUseRelayCoroutine = null;
            }
            ConnectToNetworkServer(decrypted);
        }
    }

    /// <summary>
    /// Fires only if no '&amp;' message cancels it within waitForServerIPTime. Passing null selects
    /// the relay path.
    /// </summary>
    private IEnumerator WaitForServerIPOrUseRelayCoroutine()
    {
        yield return new WaitForSeconds(waitForServerIPTime);
        waitForServerIPOrUseRelayCoroutine = null;
        ConnectToNetworkServer(null);
    }

    /// <summary>
    /// A null argument means relay: the relay is enabled and, after the client starts, a room named
    /// after the channel input is joined. Otherwise the string is split at the last colon, so
    /// host:7777 gives address host and port 7777. A missing colon or a port that does not parse
    /// returns before StartClient.
    /// </summary>
    private void ConnectToNetworkServer(string ipAndPort)
    {
        if (ipAndPort == null)
        {
            Toaster.Toast("Starting connection to Stream Overlay server over relay.");
            RelayTransport.Enabled = true;
        } else
        {
            UNetTransport unetTransport = NetworkManager.Singleton.GetComponent<UNetTransport>();
            int splitIndex = ipAndPort.LastIndexOf(':');
            if (splitIndex < 0)
            {
                return;
            }
            unetTransport.ConnectAddress = ipAndPort.Substring(0, splitIndex);
            try
            {
                unetTransport.ConnectPort = int.Parse(ipAndPort.Substring(splitIndex + 1));
            } catch (Exception e)
            {
                Debug.Log("Parse Port: " + e);
                return;
            }
            Debug.Log("!!! " + unetTransport.ConnectAddress + " !!! " + unetTransport.ConnectPort);
            Toaster.Toast("Starting direct connection to Stream Overlay server.");
            RelayTransport.Enabled = false;
        }
        // Sent to the server on connect as platform and viewer name joined by a comma, e.g.
        // WindowsPlayer,someviewer. In direct mode without chat verification, the name part is
        // empty.
        NetworkManager.Singleton.NetworkConfig.ConnectionData = Encoding.ASCII.GetBytes(Application.platform.ToString() + ","
            + ownViewerName);
        try
        {
            NetworkManager.Singleton.StartClient();
            // Removing the handler before adding it keeps a single subscription when this method
            // runs more than once.
            CustomMessagingManager.OnUnnamedMessage -= OnUnnamedMessage;
            CustomMessagingManager.OnUnnamedMessage += OnUnnamedMessage;
            CustomMessagingManager.RegisterNamedMessageHandler("avatarResponse", OnAvatarResponse);
        } catch (Exception e)
        {
            Debug.Log("StartClient: " + e);
            return;
        }
        // Joining a room is only needed on the relay path.
        if (ipAndPort == null)
        {
            StartCoroutine(JoinRoomCoroutine(channelIpInput.text));
        }
    }

    /// <summary>
    /// Logs an incoming unnamed message as a string and changes no state.
    /// </summary>
    private void OnUnnamedMessage(ulong senderClientId, Stream stream)
    {
        Debug.Log("OnUnnamedMessage");
        Debug.Log(NetworkReaderPool.GetReader(stream).ReadString().ToString());
    }

    /// <summary>
    /// Collapses requests per avatar type. The first viewer creates the list and sends
    /// requestAvatar to the server; later viewers are only appended and are served when the
    /// response arrives. FetchAvatar removes the entry, so a later request asks the server again.
    /// </summary>
    public void RequestAvatar(string avatarType, NetworkPlayerController viewer)
    {
        List<NetworkPlayerController> viewersWaitingFor;
        if (avatarTypesViewersWaitingFor.ContainsKey(avatarType))
        {
            viewersWaitingFor = avatarTypesViewersWaitingFor[avatarType];
            viewersWaitingFor.Add(viewer);
            return;
        }
        else
        {
            viewersWaitingFor = new List<NetworkPlayerController>();
            viewersWaitingFor.Add(viewer);
            avatarTypesViewersWaitingFor[avatarType] = viewersWaitingFor;
        }
        SendNamedMessage("requestAvatar", NetworkManager.Singleton.ServerClientId, avatarType);
    }

    /// <summary>
    /// Reads a length-prefixed byte array and decodes it as ASCII, the reverse of what
    /// SendNamedMessage writes.
    /// </summary>
    private string GetStringFromStream(Stream stream)
    {
        using PooledNetworkReader reader = NetworkReaderPool.GetReader(stream);
        return Encoding.ASCII.GetString(reader.ReadByteArray());
    }

    /// <summary>
    /// The server's reply has the form avatarType?modelType?URL, e.g. CAT?VRM? followed by the URL.
    /// Both cuts use the first '?' of what remains, so a '?' inside the URL stays part of it.
    /// </summary>
    private void OnAvatarResponse(ulong senderClientId, Stream stream)
    {
        string message = GetStringFromStream(stream);
        int separatorIndex = message.IndexOf("?");
        string avatarType = message.Substring(0, separatorIndex);
        string restMessage = message.Substring(separatorIndex + 1);
        separatorIndex = restMessage.IndexOf("?");
        string modelType = restMessage.Substring(0, separatorIndex);
        string zipURL = restMessage.Substring(separatorIndex + 1);
        Debug.Log("-> avatarType = " + avatarType + ", modelType = " + modelType + ", URL = " + zipURL);
        // avatarType is passed to the organizers' SaveModelFromZip and used as a map key, so it
        // must be a bare name without separators, and not . or ..
        if (!IsPlainFileName(avatarType))
        {
            Debug.LogError("OnAvatarResponse: avatarType is not a valid file name: " + avatarType);
            return;
        }
        StartCoroutine(FetchAvatar(zipURL, avatarType, modelType));
    }

    /// <summary>
    /// Accepts a name only if it is non-empty, is not . or .., has no invalid file name characters
    /// or separators, and is unchanged by Path.GetFileName. For example, Cat passes while ../Cat
    /// and a/b fail.
    /// </summary>
    private static bool IsPlainFileName(string name)
    {
        return !string.IsNullOrEmpty(name)
            && name != "." && name != ".."
            && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
            && name.IndexOf(Path.DirectorySeparatorChar) < 0
            && name.IndexOf(Path.AltDirectorySeparatorChar) < 0
            && name == Path.GetFileName(name);
    }

    /// <summary>
    /// Writes the text as an ASCII byte array so the receiver can read it with ReadByteArray, then
    /// sends it on the internal channel.
    /// </summary>
    public void SendNamedMessage(string name, ulong clientID, string message)
    {
        Debug.Log("SendNamedMessage " + name + " to " + clientID + ": " + message);
        NetworkBuffer buffer = new NetworkBuffer();
        NetworkWriter writer = new NetworkWriter(buffer);
        writer.WriteByteArray(Encoding.ASCII.GetBytes(message));
        CustomMessagingManager.SendNamedMessage(name, clientID, buffer, NetworkChannel.Internal);
    }

    /// <summary>
    /// Downloads the zip into memory and gives it to the organizer matching the model type,
    /// compared without regard to case. When a save path comes back, the name, path and type are
    /// registered so GetModelForAvatar can find the model. saved reflects only whether the download
    /// succeeded. The waiting entry for the type is removed in every case, so a later request goes
    /// to the server again.
    /// </summary>
    private IEnumerator FetchAvatar(string zipURL, string avatarType, string modelType)
    {
        Debug.Log("FetchAvatar: -> zipURL = " + zipURL);
        UnityWebRequest webRequest = new UnityWebRequest(zipURL);
        webRequest.downloadHandler = new DownloadHandlerBuffer();
        bool saved = false;
        yield return webRequest.SendWebRequest();
        if (webRequest.result == UnityWebRequest.Result.Success)
        {
            saved = true;
            string objectPath = StreamOverlayDataOrganizer.GetAvatarModelBasePath();
            string avatarSavePath = null;

            if ("obj".Equals(modelType, StringComparison.InvariantCultureIgnoreCase))
            {
                avatarSavePath = objOrganizer.SaveModelFromZip(objectPath, avatarType, webRequest.downloadHandler.data);
            }
            else if ("VRM".Equals(modelType, StringComparison.InvariantCultureIgnoreCase))
            {
                avatarSavePath = vrmOrganizer.SaveModelFromZip(objectPath, avatarType, webRequest.downloadHandler.data);
            }
            else
            {
                Toaster.Toast("FetchAvatar: modelType as file format unknown: " + modelType);
            }

            if (avatarSavePath != null)
            {
                avatarModelNamePathMap.Add(avatarType, avatarSavePath);
                avatarModelNameTypeMap.Add(avatarType, modelType);
            }
        }
        else
        {
            Toaster.Toast("FetchAvatar: model request error:\n" + webRequest.error);
        }
        if (saved)
        {
            OnNewAvatarModelSaved(avatarType);
        }
        avatarTypesViewersWaitingFor.Remove(avatarType);
    }

    /// <summary>
    /// Sets the new avatar only on waiting viewers that still show the dummy or still want this
    /// type, so a viewer that switched to another avatar in the meantime is left alone. The list is
    /// cleared here, and FetchAvatar then removes the entry.
    /// </summary>
    private void OnNewAvatarModelSaved(string avatarType)
    {
        if (!avatarTypesViewersWaitingFor.ContainsKey(avatarType))
        {
            Debug.LogError("FetchAvatar: Seems like no viewer is waiting for this avatar.");
            return;
        }
        List<NetworkPlayerController> viewersWaitingFor = avatarTypesViewersWaitingFor[avatarType];
        foreach (NetworkPlayerController viewer in viewersWaitingFor)
        {
            NetworkPlayer np = viewer.GetComponent<NetworkPlayer>();
            string avatarTypeForViewer = np.GetActualAvatarType();
            //Either the viewer has a dummy or is really waiting for this avatar 
            if ("_DUMMY".Equals(avatarTypeForViewer) || avatarType.Equals(avatarTypeForViewer))
            {
                viewer.SetAvatar(avatarType);
            }
        }
        viewersWaitingFor.Clear();
    }

    /// <summary>
    /// Waits three seconds after StartClient, then sends a hand-built packet through the transport.
    /// The packet holds a header integer and the room name, which BinaryWriter writes with a length
    /// prefix; the first 37 bytes of the 46-byte buffer are sent.
    /// </summary>
    private IEnumerator JoinRoomCoroutine(string roomNameToJoin)
    {
        yield return new WaitForSeconds(3);
        UNetTransport transport = NetworkManager.Singleton.GetComponent<UNetTransport>();
        byte[] bytes = new byte[46];
        // The MemoryStream wraps a fixed array and cannot grow, so a room name whose encoded form
        // does not fit in the buffer throws during the write.
        using (MemoryStream ms = new MemoryStream(bytes))
        {
            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                //Sets title id AND short payload length
                writer.Write(int.Parse("FF03FFFF", NumberStyles.HexNumber));
                writer.Write(roomNameToJoin);
            }
        }
        ArraySegment<byte> message = new ArraySegment<byte>(bytes, 0, 37);
        transport.Send(NetworkManager.Singleton.LocalClientId, message, NetworkChannel.Internal);
    }

    private void OnClientConnected(ulong clientId)
    {
        Debug.Log("!!!!!!!!!!!!!!!!!!! OnClientConnected: clientId = " + clientId);
        Toaster.Toast("Successfully connected to Stream Overlay server with client id " + clientId);
    }

    private void OnClientDisconnected(ulong clientId)
    {
        Debug.Log("!!!!!!!!!!!!!!!!!!! OnClientDisconnected: " + clientId);
        Toaster.Toast("Disconnected from Stream Overlay server");
        // Reopens the login panel so the player can connect again.
        loginPanel.SetActive(true);
    }

    /// <summary>
    /// Stores the new code in the code field and also returns it; callers read the field.
    /// </summary>
    private string GenerateCode()
    {
        code = "";
        byte[] randomByte = new byte[1];
        for (int i = 0; i < codeLength; i++)
        {
            // Rejection sampling: 256 % 26 is 22, so bytes 234 to 255 are drawn again. The
            // remaining 234 values split evenly over the 26 letters, nine each. For example, byte
            // 30 gives index 4, the letter E.
            do
            {
                codeRandom.GetBytes(randomByte);
            } while (randomByte[0] >= 256 - 256 % codeChars.Length);
            int randomIndex = randomByte[0] % codeChars.Length;
            code += codeChars[randomIndex];
        }
        Debug.Log(code);
        return code;
    }

    public Transform GetNameCanvas()
    {
        return nameCanvas;
    }

    public GameObject GetNameContainerPrefab()
    {
        return nameContainerPrefab;
    }

    public GameObject GetAvatarDummyPrefab()
    {
        return avatarDummyPrefab;
    }

    /// <summary>
    /// Runs from the component's context menu in the editor to show a sample toast.
    /// </summary>
    [ContextMenu("Test Toast")]
    public void TestToast()
    {
        Toaster.Toast("Testing the toaster!");
    }
}
