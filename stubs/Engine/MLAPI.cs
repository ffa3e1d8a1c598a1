// Stand-in for MLAPI (Unity's networking library), client side, with its UNET and relay transports: TCP, with
// frames of its own ([int length][byte kind][payload]). Only what this program calls.
using System.Collections.Concurrent;
using System.Net.Sockets;
using MLAPI.Connection;
using MLAPI.Messaging;
using MLAPI.NetworkVariable;
using MLAPI.Transports;
using MLAPI.Transports.UNET;
using UnityEngine;

namespace MLAPI.Connection
{
  public class NetworkClient(TcpClient tcp)
  {
    public const byte Connect = 0, Named = 1, Unnamed = 2, Spawn = 3, Raw = 4, Lost = 255;
    public readonly TcpClient tcp = tcp;

    public void Send(byte kind, byte[] payload)
    {
      lock (tcp)
      {
        tcp.GetStream().Write([.. BitConverter.GetBytes(payload.Length), kind, .. payload]);
      }
    }

    public void Receive(Action<byte, byte[]> onFrame)
    {
      try
      {
        BinaryReader reader = new(tcp.GetStream());
        while (true)
        {
          int length = reader.ReadInt32();
          onFrame(reader.ReadByte(), reader.ReadBytes(length));
        }
      }
      catch (Exception)
      {
        onFrame(Lost, []);
      }
    }
  }
}

namespace MLAPI.NetworkVariable
{
  public class NetworkVariableString
  {
    /// <summary>
    /// A plain field here: setting it sends nothing and raises no change event, unlike MLAPI's,
    /// which replicates the value.
    /// </summary>
    public string Value = "";
  }
}

namespace MLAPI
{
  public class NetworkConfig
  {
    public byte[] ConnectionData;
    public GameObject PlayerPrefab;
  }

  public class NetworkBehaviour : MonoBehaviour
  {
    public virtual void NetworkStart() { }
  }

  public class NetworkManager : MonoBehaviour
  {
    public static NetworkManager Singleton;
    public NetworkConfig NetworkConfig = new();
    public event Action<ulong> OnClientConnectedCallback, OnClientDisconnectCallback;
    public ulong ServerClientId => 0;
    public ulong LocalClientId;
    private readonly ConcurrentQueue<(byte, byte[])> received = new ConcurrentQueue<(byte, byte[])>();

    private void Awake() => Singleton = this;

    public void StartClient()
    {
      UNetTransport transport = GetComponent<UNetTransport>();
      NetworkClient client = transport.client = new(new TcpClient());
      Task connecting = RelayTransport.Enabled ? client.tcp.ConnectAsync(RelayTransport.RelayAddress, RelayTransport.RelayPort)
        : client.tcp.ConnectAsync(transport.ConnectAddress, transport.ConnectPort);
      connecting.ContinueWith(_ =>
      {
        if (connecting.IsCompletedSuccessfully)
        {
          client.Send(NetworkClient.Connect, NetworkConfig.ConnectionData);
        }
        client.Receive((kind, payload) => received.Enqueue((kind, payload)));
      });
    }

    private void Update()
    {
      while (received.TryDequeue(out (byte kind, byte[] payload) frame))
      {
        BinaryReader reader = new(new MemoryStream(frame.payload));
        if (frame.kind == NetworkClient.Connect)
        {
          LocalClientId = reader.ReadUInt64();
          OnClientConnectedCallback?.Invoke(LocalClientId);
        }
        else if (frame.kind == NetworkClient.Spawn)
        {
          Spawn(reader);
        }
        else if (frame.kind == NetworkClient.Lost)
        {
          OnClientDisconnectCallback?.Invoke(LocalClientId);
        }
        else
        {
          CustomMessagingManager.Receive(frame.kind, reader);
        }
      }
    }

    private void Spawn(BinaryReader reader)
    {
      List<NetworkBehaviour> behaviours = Instantiate(NetworkConfig.PlayerPrefab).components.OfType<NetworkBehaviour>().ToList();
      for (int count = reader.ReadInt32(); count > 0; count--)
      {
        string name = reader.ReadString(), value = reader.ReadString();
        behaviours.ForEach(b => (b.GetType().GetField(name)?.GetValue(b) as NetworkVariableString)?.Value = value);
      }
      behaviours.ForEach(b => b.NetworkStart());
    }
  }
}

namespace MLAPI.Messaging
{
  public static class CustomMessagingManager
  {
    public static event Action<ulong, Stream> OnUnnamedMessage;
    private static readonly Dictionary<string, Action<ulong, Stream>> handlers = new();

    public static void RegisterNamedMessageHandler(string name, Action<ulong, Stream> callback) => handlers[name] = callback;

    /// <summary>
    /// The client id and channel are ignored, and the message always goes over the one connection;
    /// MLAPI sends it to the client named.
    /// </summary>
    public static void SendNamedMessage(string name, ulong clientId, MemoryStream stream, NetworkChannel channel)
    {
      MemoryStream payload = new();
      new BinaryWriter(payload).Write(name);
      payload.Write(stream.ToArray());
      NetworkManager.Singleton.GetComponent<UNetTransport>().client.Send(NetworkClient.Named, payload.ToArray());
    }

    internal static void Receive(byte kind, BinaryReader reader)
    {
      if (kind == NetworkClient.Unnamed)
      {
        OnUnnamedMessage?.Invoke(0, reader.BaseStream);
      }
      else if (handlers.TryGetValue(reader.ReadString(), out Action<ulong, Stream> handler))
      {
        handler(0, reader.BaseStream);
      }
    }

    internal static void Reset()
    {
      OnUnnamedMessage = null;
      handlers.Clear();
      RelayTransport.Enabled = false;
    }
  }
}

namespace MLAPI.Serialization
{
  public class NetworkBuffer : MemoryStream;

  public class NetworkWriter(Stream stream) : BinaryWriter(stream)
  {
    public void WriteByteArray(byte[] value)
    {
      Write7BitEncodedInt(value.Length);
      Write(value);
    }
  }
}

namespace MLAPI.Serialization.Pooled
{
  public class PooledNetworkReader(Stream stream) : BinaryReader(stream)
  {
    public byte[] ReadByteArray() => ReadBytes(Read7BitEncodedInt());
  }

  public static class NetworkReaderPool
  {
    /// <summary>
    /// A new reader each call, where MLAPI takes one from a pool.
    /// </summary>
    public static PooledNetworkReader GetReader(Stream stream) => new PooledNetworkReader(stream);
  }
}

namespace MLAPI.Transports
{
  public enum NetworkChannel { Internal }
}

namespace MLAPI.Transports.UNET
{
  public class UNetTransport : MonoBehaviour
  {
    public string ConnectAddress = "127.0.0.1";
    public int ConnectPort = 7777;
    internal NetworkClient client;

    /// <summary>
    /// Also ignores the client id and channel.
    /// </summary>
    public void Send(ulong clientId, ArraySegment<byte> data, NetworkChannel channel) => client.Send(NetworkClient.Raw, data.ToArray());
  }

  public static class RelayTransport
  {
    public static bool Enabled;
    public static string RelayAddress = "127.0.0.1";
    public static int RelayPort = 7777;
  }
}
