// Stand-in for the Unity Input System's actions, bindings, overrides and interactive rebinding.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem {
public enum InputActionType { Value, Button }
public enum InputActionChange { ActionEnabled, ActionDisabled, ActionMapEnabled, BoundControlsChanged }

public struct InputBinding {
  public string name, path, overridePath, groups, processors, interactions;
  public Guid id;
  public bool isComposite, isPartOfComposite;
  /// <summary>The override when there is one; "" is a real override that unbinds.</summary>
  public string effectivePath => overridePath ?? path;
}

public struct InputControlList<T> : IDisposable, IEnumerable<T> where T : InputControl {
  readonly List<T> items;
  internal InputControlList(IEnumerable<T> items) { this.items = items.ToList(); }
  public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
  IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  /// <summary>
  /// Empty here; Unity's InputControlList holds unmanaged memory that Dispose frees.
  /// </summary>
  public void Dispose() { }
}

public class InputAction : IDisposable {
  internal readonly List<InputBinding> list = new List<InputBinding>();
  public string name { get; }
  public InputActionType type { get; }
  public Guid id { get; internal set; } = Guid.NewGuid();
  public InputActionMap actionMap { get; internal set; }
  public bool enabled { get; private set; }
  public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(list.ToArray());
  /// <summary>
  /// expectedControlType is ignored in this stub, unlike Unity, which stores it as the action's
  /// expected control type.
  /// </summary>
  public InputAction(string name = null, InputActionType type = default, string binding = null, string interactions = null,
      string processors = null, string expectedControlType = null) {
    this.name = name; this.type = type;
    if (binding != null) list.Add(new InputBinding { path = binding, interactions = interactions, processors = processors, id = Guid.NewGuid() });
  }
  public void Enable() { if (!enabled) { Switch(true); InputSystem.Raise(this, InputActionChange.ActionEnabled); } }
  public void Disable() { if (enabled) { Switch(false); InputSystem.Raise(this, InputActionChange.ActionDisabled); } }
  internal void Switch(bool on) { enabled = on; if (on) InputSystem.Enabled.Add(this); else InputSystem.Enabled.Remove(this); }
  public void Dispose() => Disable();

  /// <summary>One value per plain binding or composite; the strongest one wins.</summary>
  Vector2 Value(bool old) {
    Vector2 best = Vector2.zero;
    for (int i = 0; i < list.Count; i++) {
      Vector2 v;
      if (list[i].isComposite) {
        float Part(string part) {
          float m = 0;
          for (int j = i + 1; j < list.Count && list[j].isPartOfComposite; j++)
            if (list[j].name == part) m = Math.Max(m, Controls(list[j]).Select(c => c.Magnitude(old)).DefaultIfEmpty().Max());
          return m;
        }
        v = list[i].path == "2DVector" ? new Vector2(Part("right") - Part("left"), Part("up") - Part("down")) : new Vector2(Part("positive") - Part("negative"), 0);
      } else if (list[i].isPartOfComposite) continue;
      else v = Controls(list[i]).Select(c => c is Vector2Control v2 ? v2.Read(old) : c is AxisControl a ? new Vector2(a.Read(old), 0) : Vector2.zero)
          .OrderByDescending(c => c.sqrMagnitude).FirstOrDefault();
      if (v.sqrMagnitude > best.sqrMagnitude) best = v;
    }
    return best;
  }
  static IEnumerable<InputControl> Controls(InputBinding b) => string.IsNullOrEmpty(b.effectivePath) ? Enumerable.Empty<InputControl>() : InputSystem.FindControls(b.effectivePath);
  public bool IsPressed() => enabled && Value(false).magnitude >= .5f;
  public bool WasPressedThisFrame() => IsPressed() && Value(true).magnitude < .5f;
  public bool WasReleasedThisFrame() => enabled && Value(false).magnitude < .5f && Value(true).magnitude >= .5f;
  public T ReadValue<T>() where T : struct {
    var v = enabled ? Value(false) : Vector2.zero;
    // A float read from a two-axis value gives its x here, while Unity throws
    // InvalidOperationException when the requested type does not match the value type.
    return typeof(T) == typeof(float) ? (T)(object)v.x : (T)(object)v;
  }
}

public class InputActionMap {
  internal readonly List<InputAction> list = new List<InputAction>();
  public string name { get; }
  public InputActionAsset asset { get; internal set; }
  public ReadOnlyArray<InputAction> actions => new ReadOnlyArray<InputAction>(list.ToArray());
  public InputActionMap(string name) { this.name = name; }
  public void Enable() {
    foreach (var action in list.Where(a => !a.enabled)) action.Switch(true);
    InputSystem.Raise(this, InputActionChange.ActionMapEnabled);
  }
}

public class InputActionAsset : ScriptableObject {
  internal readonly List<InputActionMap> maps = new List<InputActionMap>();
  public ReadOnlyArray<InputActionMap> actionMaps => new ReadOnlyArray<InputActionMap>(maps.ToArray());
  /// <summary>"Map/Action".</summary>
  public InputAction FindAction(string path) => maps.SelectMany(m => m.list).FirstOrDefault(a => a.actionMap.name + "/" + a.name == path);
}

public static class InputActionSetupExtensions {
  /// <summary>Ids inside an asset come from the asset, map and action names, so they are the same on every run, as a saved asset's are.</summary>
  static Guid Stable(string text) => new Guid(MD5.HashData(Encoding.UTF8.GetBytes(text)));
  public static InputActionMap AddActionMap(this InputActionAsset asset, string name) {
    var map = new InputActionMap(name) { asset = asset }; asset.maps.Add(map); return map;
  }
  public static InputAction AddAction(this InputActionMap map, string name, InputActionType type = default) {
    var action = new InputAction(name, type) { actionMap = map, id = Stable(map.asset?.name + "/" + map.name + "/" + name) };
    map.list.Add(action); return action;
  }
  public static void AddBinding(this InputAction action, InputBinding binding) {
    if (binding.id == Guid.Empty) binding.id = action.actionMap == null ? Guid.NewGuid() : Stable(action.id + "/" + action.list.Count);
    action.list.Add(binding);
  }
}

public static class InputActionRebindingExtensions {
  /// <summary>Copies the override onto the binding; a null override removes it.</summary>
  public static void ApplyBindingOverride(this InputAction action, int bindingIndex, InputBinding binding) {
    // Only overridePath is copied here; Unity's version also copies the override's interactions
    // and processors.
    var target = action.list[bindingIndex]; target.overridePath = binding.overridePath; action.list[bindingIndex] = target;
    InputSystem.Raise(action, InputActionChange.BoundControlsChanged);
  }
  /// <summary>A short readable name: "W", "Right Button", "Scroll Up".</summary>
  public static string GetBindingDisplayString(this InputAction action, int bindingIndex) {
    // A composite header's path has no '/', so it gives "" here, while Unity joins the display
    // names of the composite's parts.
    var path = action.list[bindingIndex].effectivePath;
    if (string.IsNullOrEmpty(path)) return "";
    return string.Join(" ", path.Split('/').Skip(1).Select(part => char.ToUpperInvariant(part[0]) +
      System.Text.RegularExpressions.Regex.Replace(part.Substring(1), "([a-z])([A-Z])", "$1 $2")));
  }
  public static RebindingOperation PerformInteractiveRebinding(this InputAction action, int bindingIndex = -1) {
    if (action.enabled) throw new InvalidOperationException("Cannot rebind action '" + action.name + "' while it is enabled");
    return new RebindingOperation(action, bindingIndex);
  }

  /// <summary>Waits for the next control actuated after Start that passes the filters.</summary>
  public sealed class RebindingOperation : IDisposable {
    readonly InputAction action;
    readonly int index;
    readonly List<string> excluded = new List<string>(), included = new List<string>();
    string canceling, expected;
    float timeout, wait, startedAt, matchedAt;
    bool started, done;
    InputControl match;
    Action<RebindingOperation, string> apply;
    Action<RebindingOperation> complete, cancel;
    internal RebindingOperation(InputAction action, int index) { this.action = action; this.index = index; }
    public RebindingOperation WithCancelingThrough(string path) { canceling = path; return this; }
    public RebindingOperation WithControlsExcluding(string path) { excluded.Add(path); return this; }
    public RebindingOperation WithControlsHavingToMatchPath(string path) { included.Add(path); return this; }
    /// <summary>
    /// Only "Button" is checked here, and by control class; Unity filters by any layout name,
    /// including layouts derived from it.
    /// </summary>
    public RebindingOperation WithExpectedControlType(string layout) { expected = layout; return this; }
    /// <summary>
    /// The argument is ignored and nothing is suppressed here; in Unity, matching input is kept
    /// from reaching other actions while the operation runs.
    /// </summary>
    public RebindingOperation WithMatchingEventsBeingSuppressed(bool value = true) => this;
    public RebindingOperation WithTimeout(float seconds) { timeout = seconds; return this; }
    /// <summary>
    /// The first match is kept here and only its apply is delayed; Unity keeps collecting
    /// candidates during the wait and completes with the best one.
    /// </summary>
    public RebindingOperation OnMatchWaitForAnother(float seconds) { wait = seconds; return this; }
    public RebindingOperation OnApplyBinding(Action<RebindingOperation, string> callback) { apply = callback; return this; }
    public RebindingOperation OnComplete(Action<RebindingOperation> callback) { complete = callback; return this; }
    public RebindingOperation OnCancel(Action<RebindingOperation> callback) { cancel = callback; return this; }
    public RebindingOperation Start() {
      if (!started) { started = true; startedAt = Time.unscaledTime; InputSystem.Operations.Add(this); }
      return this;
    }
    public void Cancel() { if (started && !done) { Dispose(); cancel?.Invoke(this); } }
    public void Dispose() { done = true; InputSystem.Operations.Remove(this); }
    bool Accepts(InputControl c) =>
      !(c is AnyKeyControl) && c.Magnitude(false) >= .5f && c.Magnitude(true) < .5f &&
      (expected != "Button" || c is ButtonControl) && !excluded.Any(p => c.Matches(p, true)) &&
      (included.Count == 0 || included.Any(p => c.Matches(p, true)));
    internal void Update() {
      if (canceling != null && InputSystem.FindControls(canceling).OfType<ButtonControl>().Any(b => b.wasPressedThisFrame)) { Cancel(); return; }
      if (match == null) {
        var found = InputSystem.Controls.Where(Accepts).ToArray();
        match = found.FirstOrDefault(c => c is ButtonControl) ?? found.FirstOrDefault(); matchedAt = Time.unscaledTime;
        if (match == null) { if (timeout > 0 && Time.unscaledTime - startedAt >= timeout) Cancel(); return; }
      }
      if (Time.unscaledTime - matchedAt < wait) return;
      Dispose();
      // The path is made generic: the device's layout, then the control's path on it.
      var path = "<" + match.device.layouts[0] + ">/" + match.local;
      if (apply != null) apply(this, path); else action.ApplyBindingOverride(index, new InputBinding { overridePath = path });
      complete?.Invoke(this);
    }
  }
}

public static class InputSystem {
  internal static readonly List<InputAction> Enabled = new List<InputAction>();
  internal static readonly List<InputActionRebindingExtensions.RebindingOperation> Operations = new List<InputActionRebindingExtensions.RebindingOperation>();
  static readonly List<Action> queued = new List<Action>();
  public static event Action<object, InputActionChange> onActionChange;
  public static event Action onAfterUpdate;
  internal static IEnumerable<InputDevice> Devices => new InputDevice[] { Keyboard.current, Mouse.current, Gamepad.current }.Where(d => d != null);
  internal static IEnumerable<InputControl> Controls => Devices.SelectMany(d => d.All());
  internal static void Raise(object subject, InputActionChange change) => onActionChange?.Invoke(subject, change);
  public static List<InputAction> ListEnabledActions() => new List<InputAction>(Enabled);
  public static InputControlList<InputControl> FindControls(string path) =>
    new InputControlList<InputControl>(Controls.Where(c => c.Matches(path, false)));

  /// <summary>Host: sets a control (a button 1 or 0, an axis, or a stick's or the wheel's x and y) at the next update.</summary>
  public static void Set(string path, float x, float y = 0) => queued.Add(() => {
    foreach (var control in FindControls(path))
      if (control is Vector2Control v) { v.x.value = x; v.y.value = y; }
      else if (control is AxisControl a && a.derived == null) a.value = x;
  });
  /// <summary>Host: plugs a gamepad in or out at the next update.</summary>
  public static void SetGamepad(bool connected) => queued.Add(() => Gamepad.current = connected ? Gamepad.current ?? new Gamepad() : null);

  internal static void Update() {
    foreach (var axis in Controls.OfType<AxisControl>()) { axis.previous = axis.value; if (axis.resets) axis.value = 0; }
    var changes = queued.ToArray(); queued.Clear();
    foreach (var change in changes) change();
    foreach (var operation in Operations.ToArray()) operation.Update();
    onAfterUpdate?.Invoke();
  }
  internal static void Reset() {
    foreach (var action in Enabled.ToArray()) action.Switch(false);
    Operations.Clear(); queued.Clear(); Gamepad.current = null;
    foreach (var axis in Controls.OfType<AxisControl>()) axis.value = axis.previous = 0;
  }
}
}
