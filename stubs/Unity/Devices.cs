// Stand-in for the Unity Input System's devices and controls: keyboard, mouse and one gamepad, driven by the host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.Utilities {
/// <summary>
/// Imitates the Input System's keyboard, mouse and gamepad as trees of controls. Each axis holds
/// this frame's and last frame's value, and buttons and directions derive their state from these.
/// The press and release checks compare those two values, and matching is done by
/// "&lt;Layout&gt;/path" patterns.
/// </summary>
public struct ReadOnlyArray<T> : IEnumerable<T> {
  readonly T[] items;
  public ReadOnlyArray(T[] items) { this.items = items ?? Array.Empty<T>(); }
  public int Count => items.Length;
  public T this[int index] => items[index];
  public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
  IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
}

namespace UnityEngine.InputSystem {
public class InputControl {
  internal readonly List<InputControl> children = new List<InputControl>();
  public string name { get; }
  public InputDevice device { get; }
  internal readonly InputControl parent;
  internal InputControl(string name, InputControl parent) {
    this.name = name; this.parent = parent;
    device = parent?.device ?? this as InputDevice; parent?.children.Add(this);
  }
  /// <summary>The path below the device, such as "scroll/up".</summary>
  internal string local => parent == null ? "" : parent.parent == null ? name : parent.local + "/" + name;
  internal virtual float Magnitude(bool previous) => 0;
  internal IEnumerable<InputControl> All() => new[] { this }.Concat(children.SelectMany(c => c.All()));
  /// <summary>"&lt;Layout&gt;/a/b", case-insensitive with * for one part; a prefix pattern also covers the children.</summary>
  internal bool Matches(string pattern, bool prefix) {
    var parts = pattern.Split('/'); var own = local.Length == 0 ? Array.Empty<string>() : local.Split('/');
    if (!device.layouts.Any(l => string.Equals("<" + l + ">", parts[0], StringComparison.OrdinalIgnoreCase))) return false;
    if (parts.Length - 1 > own.Length || !prefix && parts.Length - 1 != own.Length) return false;
    for (int i = 1; i < parts.Length; i++)
      if (parts[i] != "*" && !string.Equals(parts[i], own[i - 1], StringComparison.OrdinalIgnoreCase)) return false;
    return true;
  }
}
public abstract class InputControl<TValue> : InputControl where TValue : struct {
  internal InputControl(string name, InputControl parent) : base(name, parent) { }
  public abstract TValue ReadValue();
}
public class InputDevice : InputControl {
  internal readonly string[] layouts;
  internal InputDevice(params string[] layouts) : base(layouts[0], null) { this.layouts = layouts; }
  public ReadOnlyArray<InputControl> allControls => new ReadOnlyArray<InputControl>(All().Skip(1).ToArray());
}
public class Keyboard : InputDevice {
  /// <summary>
  /// In Unity, Keyboard.current is null until a keyboard is connected, and so is Mouse.current;
  /// here both exist from the start. Gamepad.current stays null until the host sets it.
  /// </summary>
  public static Keyboard current { get; internal set; } = new Keyboard();
  public AnyKeyControl anyKey { get; }
  public KeyControl escapeKey => Key("escape");
  Keyboard() : base("Keyboard") {
    // Only these letters, digits and named keys exist. Unity's keyboard has every key, so anyKey
    // here never sees the others, and Key throws for a name not listed.
    foreach (var key in "abcdefghijklmnopqrstuvwxyz0123456789") new KeyControl(key.ToString(), this);
    foreach (var key in new[] { "space", "enter", "escape", "tab", "backspace", "leftShift", "rightShift", "leftCtrl", "leftAlt", "upArrow", "downArrow", "leftArrow", "rightArrow" })
      new KeyControl(key, this);
    var keys = children.OfType<KeyControl>().ToArray();
    anyKey = new AnyKeyControl(this) { derived = previous => keys.Any(k => k.Read(previous) >= .5f) ? 1 : 0 };
  }
  internal KeyControl Key(string name) => children.OfType<KeyControl>().First(k => k.name == name);
}
public class Pointer : InputDevice {
  public DeltaControl delta { get; }
  internal Pointer(params string[] layouts) : base(layouts) { new Vector2Control("position", this); delta = new DeltaControl("delta", this); }
}
public class Mouse : Pointer {
  public static Mouse current { get; internal set; } = new Mouse();
  public ButtonControl leftButton { get; }
  public ButtonControl rightButton { get; }
  public ButtonControl middleButton { get; }
  public DeltaControl scroll { get; }
  Mouse() : base("Mouse", "Pointer") {
    leftButton = new ButtonControl("leftButton", this); rightButton = new ButtonControl("rightButton", this);
    middleButton = new ButtonControl("middleButton", this); scroll = new DeltaControl("scroll", this);
  }
}
public class Gamepad : InputDevice {
  public static Gamepad current { get; internal set; }
  public ButtonControl buttonSouth { get; }
  public ButtonControl buttonEast { get; }
  public ButtonControl buttonWest { get; }
  public ButtonControl buttonNorth { get; }
  public ButtonControl leftShoulder { get; }
  public ButtonControl rightShoulder { get; }
  public DpadControl dpad { get; }
  public StickControl leftStick { get; }
  public StickControl rightStick { get; }
  internal Gamepad() : base("Gamepad") {
    buttonSouth = new ButtonControl("buttonSouth", this); buttonEast = new ButtonControl("buttonEast", this);
    buttonWest = new ButtonControl("buttonWest", this); buttonNorth = new ButtonControl("buttonNorth", this);
    leftShoulder = new ButtonControl("leftShoulder", this); rightShoulder = new ButtonControl("rightShoulder", this);
    foreach (var name in new[] { "leftTrigger", "rightTrigger", "start", "select", "leftStickPress", "rightStickPress" }) new ButtonControl(name, this);
    dpad = new DpadControl(this); leftStick = new StickControl("leftStick", this); rightStick = new StickControl("rightStick", this);
  }
}
}

namespace UnityEngine.InputSystem.Controls {
public class AxisControl : InputControl<float> {
  internal float value, previous;
  internal bool resets;
  internal Func<bool, float> derived;
  internal AxisControl(string name, InputControl parent) : base(name, parent) { }
  internal float Read(bool old) => derived != null ? derived(old) : old ? previous : value;
  public override float ReadValue() => Read(false);
  internal override float Magnitude(bool old) => Math.Abs(Read(old));
}
public class ButtonControl : AxisControl {
  internal ButtonControl(string name, InputControl parent) : base(name, parent) { }
  public bool isPressed => Read(false) >= .5f;
  public bool wasPressedThisFrame => isPressed && Read(true) < .5f;
  public bool wasReleasedThisFrame => !isPressed && Read(true) >= .5f;
}
public class KeyControl : ButtonControl { internal KeyControl(string name, InputControl parent) : base(name, parent) { } }
public class AnyKeyControl : ButtonControl { internal AnyKeyControl(InputControl parent) : base("anyKey", parent) { } }
public class Vector2Control : InputControl<Vector2> {
  public AxisControl x { get; }
  public AxisControl y { get; }
  internal Vector2Control(string name, InputControl parent) : base(name, parent) { x = new AxisControl("x", this); y = new AxisControl("y", this); }
  internal Vector2 Read(bool old) => new Vector2(x.Read(old), y.Read(old));
  public override Vector2 ReadValue() => Read(false);
  internal override float Magnitude(bool old) => Read(old).magnitude;
  /// <summary>up/down/left/right buttons that read one side of the two axes.</summary>
  internal void Directions() {
    new ButtonControl("up", this) { derived = old => Math.Max(0, y.Read(old)) };
    new ButtonControl("down", this) { derived = old => Math.Max(0, -y.Read(old)) };
    new ButtonControl("left", this) { derived = old => Math.Max(0, -x.Read(old)) };
    new ButtonControl("right", this) { derived = old => Math.Max(0, x.Read(old)) };
  }
}
public class StickControl : Vector2Control { internal StickControl(string name, InputControl parent) : base(name, parent) => Directions(); }
public class DeltaControl : Vector2Control {
  internal DeltaControl(string name, InputControl parent) : base(name, parent) { x.resets = y.resets = true; Directions(); }
}
public class DpadControl : Vector2Control {
  internal DpadControl(InputControl parent) : base("dpad", parent) {
    var up = new ButtonControl("up", this); var down = new ButtonControl("down", this);
    var left = new ButtonControl("left", this); var right = new ButtonControl("right", this);
    x.derived = old => right.Read(old) - left.Read(old); y.derived = old => up.Read(old) - down.Read(old);
  }
}
}
