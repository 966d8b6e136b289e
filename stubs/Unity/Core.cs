// Stand-in for the Unity engine core: objects, game objects, components, transforms, the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace UnityEngine {
/// <summary>
/// Imitates the Unity core in memory: objects, game objects, components, a transform tree with
/// positions, and a frame loop driven through Engine that sends Awake, OnEnable, OnDisable, Update,
/// OnDestroy and OnApplicationQuit by reflection. Destroys wait until the end of Engine.Frame, and
/// a change of active state sends OnEnable or OnDisable to the behaviours it flips.
/// </summary>
public class Object {
  internal static readonly List<Object> Live = new List<Object>();
  static int nextId;
  readonly int id = ++nextId;
  string objectName;
  internal bool destroyed;
  public Object() { Live.Add(this); }
  public virtual string name { get => objectName; set => objectName = value; }
  public int GetInstanceID() => id;
  public override bool Equals(object other) => ReferenceEquals(this, other);
  public override int GetHashCode() => id;
  public static bool operator ==(Object a, Object b) {
    bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
    return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
  }
  public static bool operator !=(Object a, Object b) => !(a == b);
  public static void Destroy(Object target) { if (!(target is null)) Engine.Pending.Add(target); }
  public static void DontDestroyOnLoad(Object target) {
    var go = target as GameObject ?? (target as Component)?.gameObject;
    // Unity accepts only a root object or a component on one and otherwise warns and does nothing;
    // this stub walks up and keeps the whole root. It also leaves the object in its scene, where
    // Unity moves it to a separate scene.
    var root = go.transform; while (root.parent != null) root = root.parent;
    root.gameObject.kept = true;
  }
  public static T FindObjectOfType<T>() where T : Object =>
    Live.OfType<T>().FirstOrDefault(o => !o.destroyed && (o is Component c ? c.gameObject.activeInHierarchy : !(o is GameObject g) || g.activeInHierarchy));
}

public class ScriptableObject : Object {
  public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
}
public sealed class Sprite : Object { }
public class Material : Object { }

public static class Resources {
  public static Object[] FindObjectsOfTypeAll(Type type) {
    if (type == null) throw new ArgumentNullException(nameof(type));
    return Object.Live.Where(o => !o.destroyed && type.IsInstanceOfType(o)).ToArray();
  }
  public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().Where(o => !o.destroyed).ToArray();
}

public class GameObject : Object {
  internal readonly List<Component> components = new List<Component>();
  internal bool kept;
  bool active = true;
  readonly Scene home = SceneManager.GetActiveScene();
  public Transform transform { get; }
  public GameObject(string name) : this(name, Type.EmptyTypes) { }
  public GameObject(string name, params Type[] components) {
    this.name = name;
    transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
    transform.gameObject = this; this.components.Add(transform);
    foreach (var type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
  }
  public Scene scene => home;
  public bool activeSelf => active;
  public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
  public void SetActive(bool value) { if (active != value) Engine.Change(this, () => active = value); }
  public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
  public Component AddComponent(Type type) {
    var component = (Component)Activator.CreateInstance(type, true);
    component.gameObject = this; components.Add(component);
    if (activeInHierarchy && component is Behaviour behaviour) Engine.Wake(behaviour);
    return component;
  }
  public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
  public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);
}

public class Component : Object {
  public GameObject gameObject { get; internal set; }
  public Transform transform => gameObject.transform;
  public override string name { get => gameObject.name; set => gameObject.name = value; }
  public T GetComponent<T>() => gameObject.GetComponent<T>();
  public T GetComponentInChildren<T>() {
    var own = GetComponent<T>(); if (own != null) return own;
    foreach (Transform child in transform)
      if (child.gameObject.activeInHierarchy && child.GetComponentInChildren<T>() is T found && found != null) return found;
    return default;
  }
  public T[] GetComponentsInChildren<T>(bool includeInactive) {
    var result = new List<T>();
    void Walk(Transform t) {
      if (!includeInactive && !t.gameObject.activeInHierarchy) return;
      result.AddRange(t.gameObject.components.OfType<T>());
      foreach (var child in t.children) Walk(child);
    }
    Walk(transform); return result.ToArray();
  }
  public T GetComponentInParent<T>() {
    for (var t = transform; t != null; t = t.parent) { var found = t.GetComponent<T>(); if (found != null) return found; }
    return default;
  }
}

public class Behaviour : Component {
  bool on = true;
  internal bool awake;
  public bool enabled {
    get => on;
    set {
      if (on == value) return; on = value;
      if (!awake || !gameObject.activeInHierarchy) return;
      Engine.Send(this, value ? "OnEnable" : "OnDisable");
    }
  }
}
public class MonoBehaviour : Behaviour { public bool useGUILayout { get; set; } = true; }
/// <summary>
/// The body is empty because RectTransform works out its layout whenever it is read, so there is
/// nothing to rebuild.
/// </summary>
public sealed class Canvas : Behaviour { public static void ForceUpdateCanvases() { } }

public class Transform : Component, IEnumerable {
  internal readonly List<Transform> children = new List<Transform>();
  Transform parentTransform;
  public Transform parent => parentTransform;
  public int childCount => children.Count;
  public Transform GetChild(int index) => children[index];
  public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
  /// <summary>
  /// worldPositionStays is ignored, so the local position never changes and the world position
  /// follows the new parent; Unity, given true, adjusts the local values to keep the world
  /// position.
  /// </summary>
  public void SetParent(Transform value, bool worldPositionStays) => Engine.Change(gameObject, () => {
    parentTransform?.children.Remove(this); parentTransform = value; value?.children.Add(this);
  });
  public void SetAsFirstSibling() { if (parent != null) { parent.children.Remove(this); parent.children.Insert(0, this); } }
  public bool IsChildOf(Transform other) { for (var t = this; t != null; t = t.parent) if (t == other) return true; return false; }
  public Transform Find(string path) {
    var current = this;
    foreach (var part in path.Split('/')) { current = current.children.FirstOrDefault(c => c.name == part); if (current == null) return null; }
    return current;
  }
  /// <summary>
  /// A plain Transform always sits at zero offset from its parent here; only RectTransform gives a
  /// real local position.
  /// </summary>
  internal virtual Vector3 localPosition => new Vector3();
  /// <summary>
  /// World position is the sum of the local offsets up the tree, with no rotation or scale, unlike
  /// Unity; InverseTransformPoint below is a subtraction for the same reason.
  /// </summary>
  public Vector3 position { get { var p = localPosition; return parent == null ? p : parent.position + p; } }
  public Vector3 InverseTransformPoint(Vector3 point) => point - position;
}

/// <summary>Layout is worked out when read, from the parent's rect; a root sits on a 1920x1080 screen.</summary>
public sealed class RectTransform : Transform {
  public Vector2 anchorMin = new Vector2(.5f, .5f), anchorMax = new Vector2(.5f, .5f), anchoredPosition,
    sizeDelta = new Vector2(100, 100), pivot = new Vector2(.5f, .5f);
  public Vector2 offsetMin {
    get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
    set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
  }
  public Vector2 offsetMax {
    get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
    set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
  }
  Rect ParentRect => parent is RectTransform r ? r.rect : new Rect(-960, -540, 1920, 1080);
  public Rect rect {
    get {
      var p = ParentRect; var size = Vector2.Scale(anchorMax - anchorMin, new Vector2(p.width, p.height)) + sizeDelta;
      return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
    }
  }
  internal override Vector3 localPosition {
    get {
      var p = ParentRect; var size = new Vector2(p.width, p.height);
      var low = new Vector2(p.xMin, p.yMin) + Vector2.Scale(anchorMin, size);
      var high = new Vector2(p.xMin, p.yMin) + Vector2.Scale(anchorMax, size);
      var at = low + Vector2.Scale(high - low, pivot) + anchoredPosition;
      return new Vector3(at.x, at.y, 0);
    }
  }
  public void GetWorldCorners(Vector3[] corners) {
    var r = rect; var p = position;
    corners[0] = p + new Vector3(r.xMin, r.yMin, 0); corners[1] = p + new Vector3(r.xMin, r.yMax, 0);
    corners[2] = p + new Vector3(r.xMax, r.yMax, 0); corners[3] = p + new Vector3(r.xMax, r.yMin, 0);
  }
}

/// <summary>The host's side of the engine: the frame loop, scene loads and quitting.</summary>
public static class Engine {
  internal static readonly List<Object> Pending = new List<Object>();
  static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

  internal static void Send(Behaviour target, string message) {
    var type = target.GetType();
    if (!messages.TryGetValue((type, message), out var method)) {
      for (var t = type; t != null && method == null; t = t.BaseType)
        method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
      messages[(type, message)] = method;
    }
    try { method?.Invoke(target, null); }
    catch (TargetInvocationException e) { Console.WriteLine("[Error  :     Unity] " + e.InnerException); }
  }
  internal static void Wake(Behaviour b) {
    if (!b.awake) { b.awake = true; Send(b, "Awake"); }
    if (b.enabled && !b.destroyed && b.gameObject.activeInHierarchy) Send(b, "OnEnable");
  }
  static IEnumerable<GameObject> Tree(GameObject root) =>
    new[] { root }.Concat(root.transform.children.ToArray().SelectMany(c => Tree(c.gameObject)));
  /// <summary>Runs a change, then OnEnable/OnDisable on every behaviour whose active state it flipped.</summary>
  internal static void Change(GameObject root, Action change) {
    var before = Tree(root).ToDictionary(g => g, g => g.activeInHierarchy);
    change();
    foreach (var pair in before) {
      if (pair.Key.activeInHierarchy == pair.Value) continue;
      foreach (var b in pair.Key.components.OfType<Behaviour>().ToArray())
        if (pair.Value) { if (b.awake && b.enabled) Send(b, "OnDisable"); }
        else Wake(b);
    }
  }
  static IEnumerable<Behaviour> Running() =>
    Object.Live.OfType<Behaviour>().Where(b => !b.destroyed && b.awake && b.enabled && b.gameObject.activeInHierarchy).ToArray();
  static void DestroyNow(Object target) {
    if (target.destroyed) return;
    if (target is GameObject go) {
      foreach (var child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
      foreach (var c in go.components.ToArray()) DestroyNow(c);
      go.transform.parent?.children.Remove(go.transform);
    } else if (target is Behaviour b) {
      if (b.awake && b.enabled && b.gameObject.activeInHierarchy) Send(b, "OnDisable");
      if (b.awake) Send(b, "OnDestroy");
      b.gameObject.components.Remove(b);
    }
    target.destroyed = true; Object.Live.Remove(target);
  }

  /// <summary>One frame: input update, Update on running behaviours, then deferred destroys.</summary>
  public static void Frame() {
    Time.frameCount++; Time.unscaledTime += Time.unscaledDeltaTime;
    InputSystem.InputSystem.Update();
    // Only Update is sent; Unity also calls Start before a behaviour's first Update, and
    // LateUpdate after all Updates, and no code here raises either.
    foreach (var b in Running()) if (!b.destroyed && b.enabled && b.gameObject.activeInHierarchy) Send(b, "Update");
    var pending = Pending.ToArray(); Pending.Clear();
    foreach (var target in pending) DestroyNow(target);
  }
  /// <summary>Destroys every root not kept across loads, builds the next scene, then raises sceneLoaded.</summary>
  public static void LoadScene(Action build) {
    foreach (var root in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null && !g.kept).ToArray()) DestroyNow(root);
    SceneManager.Load(build);
  }
  /// <summary>Quitting: OnApplicationQuit on every behaviour, then every object goes as the process ends.</summary>
  public static void Quit() {
    foreach (var b in Running()) Send(b, "OnApplicationQuit");
    foreach (var go in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null).ToArray()) DestroyNow(go);
    foreach (var o in Object.Live.ToArray()) DestroyNow(o);
    Pending.Clear(); InputSystem.InputSystem.Reset();
  }
}

public static class Time {
  public static int frameCount { get; internal set; }
  public static float unscaledTime { get; internal set; }
  /// <summary>
  /// Both deltas are fixed at one sixtieth of a second per Frame call, where Unity measures the
  /// real time between frames.
  /// </summary>
  public static float unscaledDeltaTime => 1f / 60f;
  public static float deltaTime => 1f / 60f;
}

public enum KeyCode { S = 115, W = 119 }
public static class Input {
  public static bool GetKey(KeyCode key) => Keyboard.current.Key(((char)key).ToString()).isPressed;
}
}

namespace UnityEngine.SceneManagement {
public struct Scene {
  internal int handle;
  public bool IsValid() => handle != 0;
}
public enum LoadSceneMode { Single }
public static class SceneManager {
  static int loads = 1;
  public static event Action<Scene, LoadSceneMode> sceneLoaded;
  public static Scene GetActiveScene() => new Scene { handle = loads };
  internal static void Load(Action build) { loads++; build(); sceneLoaded?.Invoke(GetActiveScene(), LoadSceneMode.Single); }
}
}
