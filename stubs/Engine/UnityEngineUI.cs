// Stand-ins for Unity's UI (UnityEngine.UI), its event system (UnityEngine.EventSystems) and its web requests
// (UnityEngine.Networking, handed on to HttpClient). Only what this program calls.

namespace UnityEngine.UI
{
  public class Image : Component
  {
    public Color color = Color.white;
    public Sprite sprite;
    internal override string Show() => " Image " + color;
  }

  public class Text : Component
  {
    public string text = "";
    public Color color = Color.black;
    public int fontSize = 14;
    internal override string Show() => $" Text \"{text}\" {color} size {fontSize}";
  }

  public class InputField : Component
  {
    public string text = "";
    internal override string Show() => $" InputField \"{text}\"";
  }

  public class LayoutElement : Component
  {
    public float preferredHeight;
    internal override string Show() => " height " + preferredHeight;
  }

  public class Button : Component
  {
    public bool interactable = true;
    public Action onClick;
    internal override string Show() => interactable ? " Button" : " Button (not interactable)";

    // A user's click: only an interactable button on screen answers it.
    public void Click()
    {
      if (interactable && gameObject.activeInHierarchy)
      {
        onClick();
      }
    }
  }
}

namespace UnityEngine.EventSystems
{
  public class PointerEventData { }

  public interface IPointerDownHandler
  {
    void OnPointerDown(PointerEventData eventData);
  }
}

namespace UnityEngine.Networking
{
  public class DownloadHandlerBuffer
  {
    public byte[] data;
  }

  public class UnityWebRequest(string url)
  {
    public enum Result { InProgress, Success, ConnectionError }

    private static readonly HttpClient http = new();
    public DownloadHandlerBuffer downloadHandler;
    public Result result;
    public string error;

    /// <summary>
    /// Any failure, an HTTP error status included, ends as ConnectionError here, where Unity
    /// reports an error status as ProtocolError.
    /// </summary>
    public AsyncOperation SendWebRequest() => new AsyncOperation { task = Task.Run(async () =>
    {
      try
      {
        downloadHandler.data = await http.GetByteArrayAsync(url);
        result = Result.Success;
      }
      catch (Exception e)
      {
        (error, result) = (e.Message, Result.ConnectionError);
      }
    }) };
  }
}
