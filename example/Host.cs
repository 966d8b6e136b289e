/*
 * Turns typed command lines into input, frame steps and UI actions against the scene that Start
 * builds; Start also loads the rebind plugin's and the example mod's assemblies through the
 * chainloader. Run dispatches on the first word of a line. Input commands only set a control's
 * value, so they are followed by Frames wherever the change must be seen. Click and Show both
 * search the active root objects. A button or toggle is found by the text of its own label or of a
 * label beside it in the same parent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using Cleverous.Prodigy;
using Cleverous.Prodigy.Input;
using PrisaDex.Rebind;
using Tableflip;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>The host's part: builds the game's scene, loads the plugins and runs typed commands.</summary>
public static class Host {
  public static void Start() {
    GameScene.Build();
    Chainloader.Start(typeof(RebindPlugin).Assembly, typeof(ExampleMod).Assembly);
  }

  /// <summary>
  /// Parsed with the invariant culture, so "0.5" reads the same in every locale.
  /// </summary>
  static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
  public static void Frames(int count) { for (int i = 0; i < count; i++) Engine.Frame(); }

  /// <summary>Runs one command line; false once the game has quit.</summary>
  public static bool Run(string line) {
    var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0 || words[0].StartsWith("#")) return true;
    // The whole line after the command word, with inner spaces kept, so labels and typed text can
    // hold spaces: "click Key Binding" gives "Key Binding".
    string rest = line.Trim().Substring(words[0].Length).Trim();
    switch (words[0]) {
      case "frames": Frames(int.Parse(words[1])); break;
      // Seconds become frames at 60 a second, rounded up: "wait 0.25" runs 15 frames, and "wait
      // 0.01" still runs one.
      case "wait": Frames((int)Math.Ceiling(Number(words[1]) * 60)); break;
      case "press": InputSystem.Set(words[1], 1); break;
      case "release": InputSystem.Set(words[1], 0); break;
      // The press and the release each get a frame of their own, so the pressed value is seen for
      // exactly one frame.
      case "tap": InputSystem.Set(words[1], 1); Frames(1); InputSystem.Set(words[1], 0); Frames(1); break;
      case "stick": InputSystem.Set(words[1], Number(words[2]), Number(words[3])); break;
      case "scroll": Scroll(Number(words[1])); break;
      case "gamepad": InputSystem.SetGamepad(words[1] == "on"); Frames(1); break;
      case "click":
        // A trailing positive number after at least one other word picks the Nth match of the text
        // before it. If that finds nothing, the whole text is tried as a label, so "click Slot 2"
        // also finds a button labelled "Slot 2". A zero or negative number stays part of the
        // label.
        int n = words.Length > 2 && int.TryParse(words[^1], out var index) ? index : 0;
        if (!Click(n > 0 ? rest.Substring(0, rest.LastIndexOf(' ')) : rest, Math.Max(n, 1)) && (n == 0 || !Click(rest, 1)))
          Console.WriteLine("no button or toggle: " + rest);
        break;
      case "type":
        // When several input fields show, the first one that FindObjectsOfTypeAll returns gets the
        // text.
        var field = Visible<TMP_InputField>().FirstOrDefault();
        if (field == null) Console.WriteLine("no input field shows"); else field.text = rest;
        break;
      case "show": Console.Write(Show()); break;
      case "state": Console.Write(State()); break;
      case "load": GameScene.Load(); break;
      case "spawn": UnityEngine.Object.FindObjectOfType<PlayerManager>().RequestPlayerSpawn(); break;
      case "quit": Engine.Quit(); return false;
      default: Console.WriteLine("unknown command: " + words[0]); break;
    }
    return true;
  }

  /// <summary>
  /// FindObjectsOfTypeAll also returns inactive objects, so only those active in the hierarchy are
  /// kept.
  /// </summary>
  static IEnumerable<T> Visible<T>() where T : Component =>
    Resources.FindObjectsOfTypeAll<T>().Where(c => c.gameObject.activeInHierarchy);

  /// <summary>One frame of wheel; the list under the editor, when one shows, scrolls too.</summary>
  static void Scroll(float y) {
    // The wheel's y is set for one frame, and the same delta is then handed straight to the first
    // showing ScrollRect.
    InputSystem.Set("<Mouse>/scroll", 0, y); Frames(1);
    var list = Visible<ScrollRect>().FirstOrDefault();
    list?.OnScroll(new PointerEventData(EventSystem.current) { scrollDelta = new Vector2(0, y) });
  }

  static string Label(Component c) => c.GetComponentsInChildren<TMP_Text>(false).FirstOrDefault(t => t.enabled)?.text;
  /// <summary>
  /// Only the parent's direct children are searched. In a row holding a "Move" text and a "WASD"
  /// button, the button is found by "Move" as well as by "WASD". A root object has no row and gives
  /// null.
  /// </summary>
  static string RowLabel(Component c) => c.transform.parent == null ? null :
    c.transform.parent.Cast<Transform>().Select(t => t.GetComponent<TMP_Text>()).FirstOrDefault(t => t != null && t.enabled)?.text;
  /// <summary>
  /// A control whose target graphic is disabled counts as hidden, even while its object is active.
  /// </summary>
  static bool Shows(Selectable s) => s.gameObject.activeInHierarchy && (s.targetGraphic == null || s.targetGraphic.enabled);

  /// <summary>The Nth showing button or toggle whose own label or whose row's label is the text; it counts as a left mouse press.</summary>
  public static bool Click(string text, int n = 1) {
    // Matches are gathered from every active root, in the order Roots yields them; Skip(n - 1)
    // then takes the Nth, so n = 2 skips the first match.
    var target = Roots().SelectMany(r => r.GetComponentsInChildren<Selectable>(false))
      .Where(s => (s is Button || s is Toggle) && Shows(s) && (Label(s) == text || RowLabel(s) == text)).Skip(n - 1).FirstOrDefault();
    if (target == null) return false;
    // The left button is held for one frame around the click. A disabled target still gets that
    // press and release, and the method still returns true.
    InputSystem.Set("<Mouse>/leftButton", 1); Frames(1);
    if (!target.interactable) Console.WriteLine("disabled: " + text);
    else if (target is Button button) button.onClick.Invoke();
    else ((Toggle)target).isOn = !((Toggle)target).isOn;
    InputSystem.Set("<Mouse>/leftButton", 0); Frames(1);
    return true;
  }

  static IEnumerable<Transform> Roots() => Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.transform.parent == null && g.activeSelf).Select(g => g.transform);

  /// <summary>
  /// Gives the one text piece an object prints as, chosen first by the kind of its Selectable, or
  /// null when it prints nothing. A button with no label falls back to the sprite name of its first
  /// other enabled image.
  /// </summary>
  static string Token(GameObject g) {
    var selectable = g.GetComponent<Selectable>();
    if (selectable is TMP_InputField field) return "<" + (field.text.Length > 0 ? field.text : (field.placeholder as TMP_Text)?.text) + ">";
    if (selectable is Toggle toggle) return toggle.isOn ? "[x]" : "[ ]";
    if (selectable is Slider slider) return "slider " + slider.value.ToString("0.00", CultureInfo.InvariantCulture);
    if (selectable is Button button) {
      var label = Label(button);
      if (string.IsNullOrEmpty(label)) label = button.GetComponentsInChildren<Image>(false).FirstOrDefault(i => i != button.targetGraphic && i.sprite != null && i.enabled)?.sprite.name;
      return "[" + label + "]" + (button.interactable ? "" : " (disabled)");
    }
    var text = g.GetComponent<TMP_Text>();
    if (text != null) return text.enabled && text.text.Length > 0 ? text.text : null;
    // A narrow bar, such as a selection marker.
    var bar = g.GetComponent<Image>();
    // Images that have a sprite, have children or are 20 units wide or more print nothing.
    return bar != null && bar.enabled && bar.sprite == null && g.transform.childCount == 0 && bar.rectTransform.rect.width < 20 ? "»" : null;
  }

  /// <summary>The showing UI as text: the items of one parent on one line, buttons in brackets.</summary>
  public static string Show() {
    var output = new StringBuilder();
    // Prints one line for the showing direct children of t, then the scroll position, then
    // recurses only into children that are not Selectables, so a button's label is never printed
    // twice.
    void Walk(Transform t) {
      var items = new List<string>();
      foreach (Transform child in t) {
        if (!child.gameObject.activeSelf) continue;
        var selectable = child.GetComponent<Selectable>();
        if (selectable != null) { if (Shows(selectable) && Token(child.gameObject) is string item) items.Add(item); continue; }
        var token = Token(child.gameObject); if (token != null) items.Add(token);
      }
      if (items.Count > 0) output.AppendLine(string.Join("  ", items));
      var scroll = t.GetComponent<ScrollRect>();
      // The scroll range is the content height less the viewport height, never below 0: content
      // 500 high in a viewport 200 high prints "of 300".
      if (scroll != null) output.AppendLine($"(scrolled {scroll.content.anchoredPosition.y:0} of {Mathf.Max(0, scroll.content.rect.height - scroll.viewport.rect.height):0})");
      foreach (Transform child in t) if (child.gameObject.activeSelf && child.GetComponent<Selectable>() == null) Walk(child);
    }
    foreach (var root in Roots()) Walk(root);
    return output.ToString();
  }

  /// <summary>
  /// A missing camera leaves its values blank, because a null in an interpolation hole prints
  /// nothing. Each action of every asset named ProdigyControls lists its effective bindings.
  /// Composite headers are skipped, parts are prefixed by their name, and an empty path shows as
  /// (unbound).
  /// </summary>
  public static string State() {
    var output = new StringBuilder();
    var camera = UnityEngine.Object.FindObjectOfType<ProdigyCamera>();
    var player = UnityEngine.Object.FindObjectOfType<ProdigyPlayer>();
    var broker = InputBroker.Instance;
    output.AppendLine($"camera: target zoom {camera?.TargetZoom:0.00}, rotation {camera?.Rotation:0.00}; input {broker?.LocalInputBehavior}");
    if (player != null) output.AppendLine($"player: position {player.Position}, movement {player.Movement}, last action {player.LastAction}");
    output.AppendLine($"blocked: InputBlocker {InputBlocker.Blocked}, player {player?.IsInputBlocked}; pause menu {(Visible<PauseUI>().Any() ? "open" : "closed")}");
    foreach (var asset in Resources.FindObjectsOfTypeAll<InputActionAsset>().Where(a => a.name == "ProdigyControls"))
      foreach (var map in asset.actionMaps)
        foreach (var action in map.actions)
          output.AppendLine($"{map.name}/{action.name} {(action.enabled ? "on" : "off")}: " + string.Join(", ", action.bindings.Where(b => !b.isComposite)
            .Select(b => (b.isPartOfComposite ? b.name + "=" : "") + (b.effectivePath == "" ? "(unbound)" : b.effectivePath))));
    return output.ToString();
  }
}
