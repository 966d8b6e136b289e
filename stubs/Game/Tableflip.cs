// Stand-in for the game's menus and managers, and the scene the host builds (blank placeholder sprites).
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Cleverous.Prodigy;
using Cleverous.Prodigy.Input;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Tableflip {
public static class InputBlocker {
  public static bool AnyBlockingUiMenuIsOpen;
  public static bool Blocked { [MethodImpl(MethodImplOptions.NoInlining)] get => AnyBlockingUiMenuIsOpen; }
}
public static class InventoryUI { public static bool IsDraggingItem; }

public class GamepadIcons : ScriptableObject {
  public Sprite buttonSouth, buttonEast, buttonWest, buttonNorth, startButton, selectButton, dpadUp, dpadDown, dpadLeft, dpadRight,
    leftShoulder, rightShoulder, leftTrigger, rightTrigger, leftStickPress, rightStickPress, dpad, rightStick;
}

public class PlayerManager : MonoBehaviour {
  public void RequestPlayerSpawn() {
    if (FindObjectOfType<ProdigyPlayer>() == null) new GameObject("Player").AddComponent<ProdigyPlayer>();
  }
}

public class QuestEntryUI : MonoBehaviour { public Button cancelButton; }

public class OptionsTabs : MonoBehaviour {
  public enum TabType { Controls, Audio, Video, None }
  [Serializable] public class Tab { public TabType tabType; public GameObject tabScreen; }
  public Tab[] tabs;
  TabType current = TabType.None;
  public void Init() => SetTab(TabType.Controls);
  public void SetTab(TabType type) { current = type; foreach (var tab in tabs) tab.tabScreen.SetActive(tab.tabType == type); }
  public void NextTab() => Step(1);
  public void PreviousTab() => Step(-1);
  void Step(int by) => SetTab(tabs[(Array.FindIndex(tabs, t => t.tabType == current) + by + tabs.Length) % tabs.Length].tabType);
}

/// <summary>The pause menu: Resume, Settings; the shoulder actions switch Settings tabs.</summary>
public class PauseUI : MonoBehaviour {
  public Button resumeButton;
  public GameObject buttons;
  public OptionsTabs options;
  internal static PauseUI Menu => Resources.FindObjectsOfTypeAll<PauseUI>().FirstOrDefault(p => p.gameObject.scene.IsValid());
  internal static void Toggle() { var menu = Menu; if (menu.gameObject.activeSelf) menu.OnResumeButton(); else menu.gameObject.SetActive(true); }
  private void Update() {
    var ui = InputBroker.Instance.Inputs.asset;
    if (!options.gameObject.activeInHierarchy) return;
    if (ui.FindAction("UI/RightToggle").WasPressedThisFrame()) options.NextTab();
    else if (ui.FindAction("UI/LeftToggle").WasPressedThisFrame()) options.PreviousTab();
  }
  public void OnSettingsButton() { buttons.SetActive(false); options.gameObject.SetActive(true); options.Init(); }
  public void OnResumeButton() { options.gameObject.SetActive(false); buttons.SetActive(true); gameObject.SetActive(false); }
}

/// <summary>Host: builds the game's scene in code.</summary>
public static class GameScene {
  static GamepadIcons icons;
  static Sprite Blank(string name) => new Sprite { name = name };
  static RectTransform Box(Transform parent, string name, float left, float bottom, float right, float top, Sprite sprite = null) {
    var go = new GameObject(name, typeof(RectTransform)); go.transform.SetParent(parent, false);
    var rect = (RectTransform)go.transform; rect.anchorMin = new Vector2(left, bottom); rect.anchorMax = new Vector2(right, top);
    rect.offsetMin = rect.offsetMax = Vector2.zero;
    if (sprite != null) go.AddComponent<Image>().sprite = sprite;
    return rect;
  }
  static TextMeshProUGUI Text(Transform parent, string value, float left, float bottom, float right, float top) {
    var text = Box(parent, "Text", left, bottom, right, top).gameObject.AddComponent<TextMeshProUGUI>();
    text.text = value; text.font = Font; return text;
  }
  static TMP_FontAsset font;
  static TMP_FontAsset Font => font == null ? font = new TMP_FontAsset { name = "Game Font" } : font;
  static Button MakeButton(Transform parent, string label, float left, float bottom, float right, float top, Action click) {
    var rect = Box(parent, label, left, bottom, right, top, Blank("Button-Plain"));
    var button = rect.gameObject.AddComponent<Button>(); button.targetGraphic = rect.GetComponent<Image>();
    Text(rect, label, 0, 0, 1, 1); button.onClick.AddListener(() => click()); return button;
  }

  public static void Build() {
    if (icons == null) {
      icons = ScriptableObject.CreateInstance<GamepadIcons>(); icons.name = "Xbox Icons";
      foreach (var field in typeof(GamepadIcons).GetFields())
        field.SetValue(icons, Blank(field.Name == "buttonSouth" ? "Icon-Xbox_A" : "Icon-Xbox_" + field.Name));
      Blank("Icon_Checkmark-Options");
    }
    new GameObject("EventSystem").AddComponent<EventSystem>();
    new GameObject("InputBroker").AddComponent<InputBroker>();
    new GameObject("Main Camera").AddComponent<ProdigyCamera>();
    new GameObject("PlayerManager").AddComponent<PlayerManager>().RequestPlayerSpawn();
    var canvas = new GameObject("Canvas", typeof(RectTransform)).transform;
    var quest = Box(canvas, "Quest Log", .6f, .2f, .95f, .8f); quest.gameObject.SetActive(false);
    quest.gameObject.AddComponent<QuestEntryUI>().cancelButton = MakeButton(quest, "Abandon", .1f, .1f, .9f, .2f, () => { });

    var pauseRoot = Box(canvas, "Pause Menu", 0, 0, 1, 1, Blank("Pause-Backdrop")); pauseRoot.gameObject.SetActive(false);
    var pause = pauseRoot.gameObject.AddComponent<PauseUI>();
    pause.buttons = Box(pauseRoot, "Buttons", .4f, .3f, .6f, .7f).gameObject;
    Text(pause.buttons.transform, "Paused", 0, .85f, 1, 1);
    pause.resumeButton = MakeButton(pause.buttons.transform, "Resume", 0, .6f, 1, .75f, () => pause.OnResumeButton());
    MakeButton(pause.buttons.transform, "Settings", 0, .4f, 1, .55f, () => pause.OnSettingsButton());

    var settings = Box(pauseRoot, "Settings", .05f, .05f, .95f, .95f); settings.gameObject.SetActive(false);
    var tabs = pause.options = settings.gameObject.AddComponent<OptionsTabs>();
    var types = (OptionsTabs.TabType[])Enum.GetValues(typeof(OptionsTabs.TabType));
    tabs.tabs = types.Where(t => t != OptionsTabs.TabType.None).Select((type, i) => {
      MakeButton(settings, type.ToString(), .05f + i * .2f, .93f, .23f + i * .2f, 1, () => tabs.SetTab(type));
      var screen = Box(settings, type + "Screen", 0, 0, 1, .92f); screen.gameObject.SetActive(false);
      return new OptionsTabs.Tab { tabType = type, tabScreen = screen.gameObject };
    }).ToArray();
    var controls = tabs.tabs[0].tabScreen.transform;
    Box(controls, "Frame", .02f, .02f, .98f, .98f, Blank("Options-Frame"));
    foreach (var (label, key, i) in new[] { ("Move", "WASD", 0), ("Attack", "Left Click", 1), ("Interact", "E", 2) }) {
      var row = Box(controls, "Native row", .1f, .8f - i * .1f, .9f, .88f - i * .1f);
      Text(row, label, 0, 0, .5f, 1); MakeButton(row, key, .55f, 0, .95f, 1, () => { });
    }
    Text(tabs.tabs[1].tabScreen.transform, "Master volume", .1f, .8f, .9f, .88f);
    Text(tabs.tabs[2].tabScreen.transform, "Fullscreen", .1f, .8f, .9f, .88f);
  }
  /// <summary>Host: loads the scene again.</summary>
  public static void Load() => Engine.LoadScene(Build);
}
}
