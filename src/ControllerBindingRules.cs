/*
 * Decides how gamepad binding paths are treated: which count as single buttons, which icon field a
 * path maps to, and how stick paths swap left for right. Each path check first requires
 * EditorInputPolicy.GamepadPath, so non-controller paths give null, false or come back unchanged.
 */
using System;
using UnityEngine.InputSystem;

namespace PrisaDex.Rebind {
internal static class ControllerBindingRules {
  /// <summary>
  /// Preference key for stick swapping; EditorPreferencePolicy.Key also falls back to it for
  /// options without their own key.
  /// </summary>
  internal const string SwapKey = "settings.controller.swap-sticks";
  internal const string ProviderId = "ControllerProvider";
  internal const string CategoryId = "ControllerCategory";

  /// <summary>
  /// Vanilla-allowed actions, minus the two camera actions that this check excludes.
  /// </summary>
  internal static bool NativeButtonAction(string map, string action) {
    return VanillaBindingPolicy.Allows(map, action) && action != "CameraRotate" && action != "CameraZoom";
  }

  internal static string IconField(string path) {
    if (!EditorInputPolicy.GamepadPath(path)) return null;
    string control = path.Substring(path.IndexOf('/') + 1);
    switch (control) {
      case "{Submit}": return "buttonSouth"; case "{Cancel}": return "buttonEast";
      case "start": return "startButton"; case "select": return "selectButton";
      case "dpad/up": return "dpadUp"; case "dpad/down": return "dpadDown";
      case "dpad/left": return "dpadLeft"; case "dpad/right": return "dpadRight";
      // Unlisted single-segment controls keep their own name, so "<Gamepad>/buttonNorth" gives
      // "buttonNorth", while nested ones such as "leftStick/x" give null.
      default: return control.IndexOf('/') < 0 ? control : null;
    }
  }

  internal static bool DirectChildId(string id) => !string.IsNullOrEmpty(id) && id.IndexOf('/') < 0;

  internal static bool ButtonPath(string path) {
    if (!EditorInputPolicy.GamepadPath(path)) return false;
    int slash = path.IndexOf('/');
    string control = path.Substring(slash + 1);
    switch (control) {
      case "buttonSouth": case "buttonNorth": case "leftTrigger": case "buttonEast": case "buttonWest": case "dpad/right":
      case "{Submit}": case "{Cancel}": case "leftShoulder": case "rightTrigger": case "rightShoulder":
      case "leftStickPress": case "rightStickPress": case "select": case "start": case "dpad/up": case "dpad/down":
      case "dpad/left": return true;
      default: return false;
    }
  }

  /// <summary>
  /// True only for stick paths, because swapping leaves every other path unchanged.
  /// </summary>
  internal static bool StickAxis(string path) => EditorInputPolicy.GamepadPath(path) && StickPath(path, true) != path;
  internal static string StickPath(string path, bool swap) {
    if (!swap || !EditorInputPolicy.GamepadPath(path)) return path;
    int slash = path.IndexOf('/');
    string prefix = path.Substring(0, slash + 1), control = path.Substring(slash + 1);
    // Substring(10) drops "rightStick" and keeps any suffix, so "<Gamepad>/rightStick/x" becomes
    // "<Gamepad>/leftStick/x"; the left branch does the same with the nine characters of
    // "leftStick".
    if (control == "rightStick" || control.StartsWith("rightStick/", StringComparison.Ordinal))
      return prefix + "leftStick" + control.Substring(10);
    if (control == "leftStick" || control.StartsWith("leftStick/", StringComparison.Ordinal))
      return prefix + "rightStick" + control.Substring(9);
    return path;
  }
}
}
