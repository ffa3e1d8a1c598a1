// Stand-in for the Unity engine (UnityEngine): objects, the scripts' lifecycle, coroutines, frames run by a call
// (Engine.Frame) and a plain text renderer (Engine.Render). Only what this program calls.
using System.Collections;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine;

public class Object
{
  public string name;

  // As Unity's serializer, the copy takes the fields of plain values and object references (a prefab holds no other state).
  public static GameObject Instantiate(GameObject original, Transform parent = null)
  {
    GameObject copy = new(original.name, parent) { activeSelf = original.activeSelf };
    foreach (Component component in original.components.Skip(1))
    {
      Component added = copy.Add(component.GetType());
      foreach (FieldInfo field in component.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
      {
        // Unity copies only serialized fields and points references inside the copied hierarchy at
        // the copies. This copies every value, string and Object field, private ones too, leaving
        // references on the original's objects and lists at their defaults.
        if (field.FieldType.IsValueType || field.FieldType == typeof(string) || field.FieldType.IsSubclassOf(typeof(Object)))
        {
          field.SetValue(added, field.GetValue(component));
        }
      }
    }
    original.transform.children.ForEach(child => Instantiate(child.gameObject, copy.transform));
    Engine.Wake(copy);
    return copy;
  }

  /// <summary>
  /// Removal and OnDestroy happen at once, where Unity destroys at the end of the frame.
  /// </summary>
  public static void Destroy(GameObject gameObject)
  {
    gameObject.transform.SetParent(null);
    Engine.Remove(gameObject);
  }

  public static T FindObjectOfType<T>() => Engine.Live().OfType<T>().FirstOrDefault();
}

public class GameObject : Object
{
  internal static readonly List<GameObject> all = new();
  internal readonly List<Component> components = new();
  public bool activeSelf { get; internal set; } = true;
  public Transform transform { get; }
  public bool activeInHierarchy => activeSelf && (transform.parent?.gameObject.activeInHierarchy ?? true);

  public GameObject(string name, Transform parent = null)
  {
    this.name = name;
    transform = (Transform)Add(typeof(Transform));
    transform.SetParent(parent);
    all.Add(this);
  }

  internal Component Add(Type type)
  {
    Component component = (Component)Activator.CreateInstance(type);
    component.gameObject = this;
    components.Add(component);
    return component;
  }

  public Component AddComponent(Type componentType)
  {
    Component component = Add(componentType);
    Engine.Wake(this);
    return component;
  }

  public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

  /// <summary>
  /// No OnEnable or OnDisable is called here, unlike Unity; only a first Awake is raised.
  /// </summary>
  public void SetActive(bool value)
  {
    activeSelf = value;
    Engine.Wake(this);
  }
}

public class Component : Object
{
  public GameObject gameObject { get; internal set; }
  public Transform transform => gameObject.transform;
  public T GetComponent<T>() => gameObject.GetComponent<T>();
  internal virtual string Show() => "";
}

public class Transform : Component
{
  internal readonly List<Transform> children = new();
  public Transform parent { get; private set; }
  public int childCount => children.Count;
  public Transform GetChild(int index) => children[index];

  public void SetParent(Transform newParent)
  {
    parent?.children.Remove(this);
    parent = newParent;
    newParent?.children.Add(this);
  }
}

public class MonoBehaviour : Component
{
  internal bool awoken, started;
  internal readonly List<Coroutine> coroutines = new();

  public Coroutine StartCoroutine(IEnumerator routine)
  {
    Coroutine coroutine = new Coroutine { routine = routine };
    coroutines.Add(coroutine);
    coroutine.Step();
    return coroutine;
  }

  public void StopCoroutine(Coroutine coroutine) => coroutines.Remove(coroutine);
}

public sealed class Coroutine
{
  internal IEnumerator routine;
  internal Func<bool> waiting;
  internal int frame;
  internal bool done;

  // To the next yield: null or a number waits a frame, WaitForSeconds engine time, an operation until it is done.
  internal void Step()
  {
    frame = Time.frameCount;
    done = true; // an exception ends it
    done = !routine.MoveNext();
    float until = Time.time + ((routine.Current as WaitForSeconds)?.seconds ?? 0);
    AsyncOperation operation = routine.Current as AsyncOperation;
    waiting = () => Time.time < until || operation?.task.IsCompleted == false;
  }
}

public class WaitForSeconds(float seconds)
{
  internal readonly float seconds = seconds;
}

public class AsyncOperation
{
  internal Task task;
}

public static class Time
{
  public static float deltaTime, time;
  public static int frameCount;
}

public static class Debug
{
  public static readonly List<string> lines = new();

  public static void Log(object message)
  {
    lock (lines)
    {
      lines.Add(message + "");
    }
    Console.WriteLine(message);
  }

  public static void LogError(object message) => Log(message);
}

public enum RuntimePlatform { LinuxPlayer }

public static class Application
{
  public static string companyName = "DefaultCompany", productName = "", persistentDataPath = "";
  public static RuntimePlatform platform;
}

public record struct Color(float r, float g, float b, float a = 1)
{
  public static Color black => new(0, 0, 0);
  public static Color white => new(1, 1, 1);
  public static Color gray => new(.5f, .5f, .5f);
  public static Color red => new(1, 0, 0);

  public static Color Lerp(Color a, Color b, float t)
  {
    t = Math.Clamp(t, 0, 1);
    return new(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
  }

  public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
}

public static class Mathf
{
  public static float Ceil(float f) => MathF.Ceiling(f);
}

public record struct Rect(float x, float y, float width, float height);

public static class GUILayout
{
  public static void BeginArea(Rect screenRect) { }
  public static void EndArea() { }
  public static void Label(string text) => Engine.labels.Add(text);
}

public class Sprite : Object;

// No assets ship with this stand-in: nothing is found.
public static class Resources
{
  public static T Load<T>(string path) => default;
  public static void UnloadAsset(Object asset) { }
}

public static class JsonUtility
{
  public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions { IncludeFields = true });
}

public class SerializeField : Attribute;

public class ContextMenu(string itemName) : Attribute
{
  public string menuItem = itemName;
}

// The player loop and the renderer: the stand-in's own, called by the start and the tests.
public static class Engine
{
  internal static readonly List<string> labels = new();

  public static void Reset()
  {
    GameObject.all.Where(g => g.transform.parent == null).ToList().ForEach(Remove);
    Debug.lines.Clear();
    MLAPI.Messaging.CustomMessagingManager.Reset();
  }

  internal static void Wake(GameObject gameObject)
  {
    if (gameObject.activeInHierarchy)
    {
      Call(gameObject.components.OfType<MonoBehaviour>().Where(b => !b.awoken).ToList(), "Awake", b => b.awoken = true);
      gameObject.transform.children.ToList().ForEach(child => Wake(child.gameObject));
    }
  }

  internal static void Remove(GameObject gameObject)
  {
    GameObject.all.Remove(gameObject);
    Call(gameObject.components.OfType<MonoBehaviour>().Where(b => b.awoken).ToList(), "OnDestroy");
    gameObject.transform.children.ForEach(child => Remove(child.gameObject));
  }

  // An exception in a script is logged and the frame goes on.
  private static void Call(List<MonoBehaviour> behaviours, string method, Action<MonoBehaviour> before = null)
  {
    foreach (MonoBehaviour behaviour in behaviours)
    {
      before?.Invoke(behaviour);
      Run(() => behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null));
    }
  }

  private static void Run(Action action)
  {
    try
    {
      action();
    }
    catch (Exception e)
    {
      Debug.LogError(e.InnerException ?? e);
    }
  }

  public static void Frame(float deltaTime)
  {
    Time.deltaTime = deltaTime;
    Time.time += deltaTime;
    Time.frameCount++;
    Call(Live().Where(b => !b.started).ToList(), "Start", b => b.started = true);
    Call(Live(), "Update");
    foreach (MonoBehaviour behaviour in Live())
    {
      // Coroutines of inactive objects are only skipped and resume on reactivation, where Unity
      // stops them when the object is deactivated.
      behaviour.coroutines.Where(c => c.frame != Time.frameCount && !c.waiting()).ToList().ForEach(c => Run(c.Step));
      behaviour.coroutines.RemoveAll(c => c.done);
    }
    labels.Clear();
    Call(Live(), "OnGUI");
  }

  internal static List<MonoBehaviour> Live()
  {
    return GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<MonoBehaviour>().ToList();
  }

  public static string Render()
  {
    StringBuilder text = new();
    GameObject.all.Where(g => g.transform.parent == null).ToList().ForEach(g => Render(g, text, 0));
    labels.ForEach(label => text.AppendLine("GUI: " + label));
    return text.ToString();
  }

  private static void Render(GameObject gameObject, StringBuilder text, int depth)
  {
    if (gameObject.activeSelf)
    {
      text.Append(' ', depth * 2).Append(gameObject.name).AppendJoin("", gameObject.components.Select(c => c.Show())).AppendLine();
      gameObject.transform.children.ForEach(child => Render(child.gameObject, text, depth + 1));
    }
  }
}
