/*
 * Public registration surface through which other mods place actions, generated buttons, toggles
 * and sliders on the Controls page. Providers live in one static list, and each provider keeps its
 * own lists of entries. Every registration, accepted value change or disposal calls
 * RebindPlugin.RequestRefresh. Disposing a provider marks its entries Removed, which makes the
 * handles it already returned inert, and disposes only the actions it created itself.
 * RebindRuntimeDriver forwards Unity's per-frame Update and quit callbacks into RebindPlugin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PrisaDex.Rebind {
public static class RebindApi {
  /// <summary>
  /// Shared by all providers; Dispose removes entries from it.
  /// </summary>
  internal static readonly List<RebindProvider> Providers = new List<RebindProvider>();
  public static bool IsInputBlocked => RebindPlugin.BlocksInput;

  /// <summary>Register a stable mod GUID as the page that receives the button.</summary>
  public static RebindProvider RegisterProvider(string id, string displayName) {
    if (string.IsNullOrWhiteSpace(id) || id.Length > 96 || id.Contains("|") ||
        id.StartsWith("auto.") || id == "game")
      throw new ArgumentException("Use a stable unique mod GUID as the provider ID");
    // Uniqueness uses exact, case-sensitive equality, so "Mod" and "mod" can both register.
    if (Providers.Any(p => p.Id == id)) throw new InvalidOperationException("Provider already registered: " + id);
    var provider = new RebindProvider(id, displayName);
    Providers.Add(provider);
    RebindPlugin.RequestRefresh();
    return provider;
  }
}

public sealed class RebindProvider : IDisposable {
  public string Id { get; }
  public string Name { get; }
  internal readonly List<RegisteredAction> Actions = new List<RegisteredAction>();
  internal readonly List<RebindToggle> Toggles = new List<RebindToggle>();
  internal readonly List<RebindSlider> Sliders = new List<RebindSlider>();
  /// <summary>
  /// A blank display name falls back to the ID.
  /// </summary>
  internal RebindProvider(string id, string name) { Id = id; Name = string.IsNullOrWhiteSpace(name) ? id : name; }

  /// <summary>Move ownership of an existing Unity InputAction into the Controls page.</summary>
  public void RegisterAction(string id, InputAction action, string displayName = null, string category = null,
      Func<int, string> bindingKey = null) {
    // Action IDs need only be unique within this provider; the caller's InputAction is never
    // disposed here because Owned stays false.
    if (action == null || string.IsNullOrWhiteSpace(id) || id.Contains("|") || Actions.Any(a => a.Id == id))
      throw new ArgumentException("Unique action ID and a real InputAction required");
    // The label falls back to the action's name, and the category to its action map's name, then
    // to "Controls".
    Actions.Add(new RegisteredAction { Owner = Id, OwnerName = Name, Id = id, Action = action,
      Label = displayName ?? action.name, Category = category ?? action.actionMap?.name ?? "Controls", BindingKey = bindingKey });
    RebindPlugin.RequestRefresh();
  }

  /// <summary>Create a complete keyboard/mouse/gamepad action outside the game's save bindings.</summary>
  public RebindButton RegisterButton(string id, string displayName, string defaultPath, string category = "Controls") {
    var action = new InputAction(id, binding: defaultPath, type: InputActionType.Button, expectedControlType: "Button");
    // If registration throws, for example on a duplicate ID, the new action is disposed before the
    // exception propagates.
    try {
      RegisterAction(id, action, displayName, category);
      // RegisterAction appends the entry, so Last() is this action; setting Owned makes Dispose
      // dispose it.
      Actions.Last().Owned = true;
      if (!RebindApi.IsInputBlocked) action.Enable();
      return new RebindButton(action);
    } catch { action.Dispose(); throw; }
  }

  /// <summary>A small setting that can be exposed without filling the mod list.</summary>
  public RebindToggle RegisterToggle(string id, string displayName, Func<bool> get, Action<bool> set, string category) {
    if (string.IsNullOrWhiteSpace(id) || id.Contains("|") || Toggles.Any(t => t.Id == id))
      throw new ArgumentException("Unique option ID required");
    if (get == null || set == null) throw new ArgumentException("A getter and a setter are required");
    // DefaultValue is the getter's value at registration, which Reset later restores.
    var toggle = new RebindToggle { Owner = Id, OwnerName = Name, Id = id,
      Label = string.IsNullOrWhiteSpace(displayName) ? id : displayName,
      Category = string.IsNullOrWhiteSpace(category) ? "Options" : category,
      Get = get, Set = set, DefaultValue = get() };
    Toggles.Add(toggle);
    RebindPlugin.RequestRefresh();
    return toggle;
  }

  /// <summary>A bounded numeric setting that can be exposed without a free-form field.</summary>
  public RebindSlider RegisterSlider(string id, string displayName, Func<float> get, Action<float> set,
      float min, float max, float step, string category) {
    if (string.IsNullOrWhiteSpace(id) || id.Contains("|") || Sliders.Any(s => s.Id == id))
      throw new ArgumentException("Unique option ID required");
    if (get == null || set == null) throw new ArgumentException("A getter and a setter are required");
    // Reversed bounds are swapped, so (10, 0) becomes 0..10.
    if (max < min) { var t = min; min = max; max = t; }
    // A zero or negative step becomes 0.01, which also selects two decimals in Text.
    if (step <= 0f) step = 0.01f;
    // DefaultValue is captured unclamped; Reset clamps it through SetValue.
    var slider = new RebindSlider { Owner = Id, OwnerName = Name, Id = id,
      Label = string.IsNullOrWhiteSpace(displayName) ? id : displayName,
      Category = string.IsNullOrWhiteSpace(category) ? "Options" : category,
      Get = get, Set = set, Min = min, Max = max, Step = step, DefaultValue = get() };
    Sliders.Add(slider);
    RebindPlugin.RequestRefresh();
    return slider;
  }

  public void Dispose() {
    RebindApi.Providers.Remove(this);
    // Marking entries Removed disables their outstanding handles; only actions created by
    // RegisterButton are disposed.
    foreach (var a in Actions) { a.Removed = true; if (a.Owned) a.Action.Dispose(); }
    Actions.Clear();
    foreach (var t in Toggles) t.Removed = true;
    Toggles.Clear();
    foreach (var s in Sliders) s.Removed = true;
    Sliders.Clear();
    RebindPlugin.RequestRefresh();
  }
}

/// <summary>Read-only button state for a generated action.</summary>
public sealed class RebindButton {
  private readonly InputAction action;
  internal RebindButton(InputAction action) { this.action = action; }
  /// <summary>
  /// Each query reads false while input is blocked or the action is disabled.
  /// </summary>
  public bool IsPressed => !RebindApi.IsInputBlocked && action.enabled && action.IsPressed();
  public bool WasPressedThisFrame => !RebindApi.IsInputBlocked && action.enabled && action.WasPressedThisFrame();
  public bool WasReleasedThisFrame => !RebindApi.IsInputBlocked && action.enabled && action.WasReleasedThisFrame();
}

/// <summary>A direct-call boolean setting on the Controls page.</summary>
public sealed class RebindToggle {
  internal string Owner, OwnerName, Id, Label, Category;
  internal Func<bool> Get;
  internal Action<bool> Set;
  internal bool DefaultValue, Removed;
  /// <summary>
  /// A removed toggle reports false without calling its getter.
  /// </summary>
  public bool Value { get => !Removed && Get != null && Get(); set => SetValue(value); }
  public void SetValue(bool value) {
    // Calls made after the provider is disposed are ignored and do not refresh.
    if (Removed || Set == null) return;
    Set(value);
    RebindPlugin.RequestRefresh();
  }
  public void Reset() => SetValue(DefaultValue);
}

/// <summary>A direct-call numeric setting on the Controls page.</summary>
public sealed class RebindSlider {
  internal string Owner, OwnerName, Id, Label, Category;
  internal Func<float> Get;
  internal Action<float> Set;
  internal float Min, Max, Step, DefaultValue;
  internal bool Removed;
  public float Value {
    // The getter's value is clamped, so 1.5 with bounds 0..1 reads 1; a removed slider reads Min.
    get => Removed || Get == null ? Min : Math.Max(Min, Math.Min(Max, Get()));
    set => SetValue(value);
  }
  /// <summary>
  /// Decimals follow the step: a step of 1 or more shows none, 0.1 up to 1 shows one (2.5), and
  /// smaller steps show two.
  /// </summary>
  public string Text => Value.ToString(Step >= 1f ? "0" : Step >= .1f ? "0.0" : "0.00");
  public void SetValue(float value) {
    if (Removed || Set == null) return;
    // The setter receives the value clamped to Min..Max.
    Set(Math.Max(Min, Math.Min(Max, value)));
    RebindPlugin.RequestRefresh();
  }
  public void Reset() => SetValue(DefaultValue);
}

internal sealed class RegisteredAction {
  internal string Owner, OwnerName, Id, Label, Category;
  internal InputAction Action;
  internal bool Owned, Removed;
  /// <summary>
  /// Optional per-binding-index function supplied by the registering mod.
  /// </summary>
  internal Func<int, string> BindingKey;
}

public sealed class RebindRuntimeDriver : MonoBehaviour {
  private bool reported;
  private void Update() {
    // The flag makes RuntimeStarted fire once, on the first Update, before that frame's tick.
    if (!reported) { reported = true; RebindPlugin.RuntimeStarted(); }
    RebindPlugin.RuntimeTick();
  }
  private void OnApplicationQuit() => RebindPlugin.RuntimeQuit();
}
}
