/*
 * Pure input helpers that clamp wheel deltas, turn right-stick deflection into list scrolling,
 * recognise and label controller paths, and supply editor preference keys, defaults and
 * camera-axis signs. StickScroll ignores deflection up to 0.2 and rescales the rest to 0–1. It
 * then scales by 450 per second, caps the frame time at 0.05 s and flips the sign, so axis 0.6
 * over 0.02 s gives -(0.4/0.8)*450*0.02 = -4.5.
 */
using System;

namespace PrisaDex.Rebind {
/// <summary>Small input conventions kept separate from Unity widgets for testability.</summary>
internal static class EditorInputPolicy {
  /// <summary>
  /// Non-finite deltas become 0 and the rest clamp to [-1, 1], so 3.5 gives 1.
  /// </summary>
  internal static float Wheel(float value) =>
    float.IsNaN(value) || float.IsInfinity(value) ? 0f : Math.Max(-1f, Math.Min(1f, value));

  /// <summary>Slow inspection speed for both directions of the right stick.</summary>
  internal static float StickScroll(float axis, float seconds) =>
    float.IsNaN(axis) || float.IsInfinity(axis) || float.IsNaN(seconds) || seconds <= 0f || Math.Abs(axis) <= .2f ? 0f :
      -Math.Sign(axis) * (Math.Min(1f, Math.Abs(axis)) - .2f) / .8f * 450f * Math.Min(seconds, .05f);

  /// <summary>
  /// Prefixes match case-insensitively; only the generic gamepad prefix requires the trailing
  /// slash.
  /// </summary>
  internal static bool GamepadPath(string path) =>
    !string.IsNullOrEmpty(path) && (path.StartsWith("<Gamepad>/", StringComparison.OrdinalIgnoreCase) || path.StartsWith("<XInput", StringComparison.OrdinalIgnoreCase) || path.StartsWith("<DualShock", StringComparison.OrdinalIgnoreCase) || path.StartsWith("<DualSense", StringComparison.OrdinalIgnoreCase));

  /// <summary>Native vanilla controller bindings accepted by the game.</summary>
  internal static bool NativeControllerAction(string map, string action)
    => VanillaBindingPolicy.Allows(map, action) || (map == "Persistent" && action == "Move") || (map == "CharacterInputs" && action == "Look");

  internal static string ControllerLabel(string path) {
    if (string.IsNullOrEmpty(path)) return "Unbound";
    int slash = path.IndexOf('/');
    // Everything after the first slash is the control name, so "<Gamepad>/{Submit}" and
    // "<Gamepad>/buttonSouth" both label as "A".
    string control = slash < 0 ? path : path.Substring(slash + 1);
    switch (control) {
      case "buttonSouth": case "{Submit}": return "A";
      case "{Cancel}": case "buttonEast": return "B";
      case "buttonWest": return "X";
      case "buttonNorth": return "Y";
      case "leftShoulder": return "LB";
      case "rightShoulder": return "RB";
      case "leftTrigger": return "LT";
      case "rightTrigger": return "RT";
      case "start": return "Menu";
      case "select": return "View";
      case "leftStick": return "Left stick";
      case "rightStick": return "Right stick";
      case "leftStickPress": return "L3";
      case "rightStickPress": return "R3";
      case "rightStick/x": return "RS left / right";
      case "rightStick/y": return "RS up / down";
      // Other controls, including left-stick axes, go through Pretty after "dpad/up" becomes
      // "D-pad up".
      default: return BindingPresentation.Pretty(control.Replace("dpad/", "D-pad "));
    }
  }
}

internal enum EditorOption { None, SwapSticks, WheelZoom, InvertCameraX, InvertCameraY }
internal static class EditorPreferencePolicy {
  internal static bool Default(EditorOption option) => option == EditorOption.WheelZoom;
  internal static string Key(EditorOption option) {
    switch (option) {
      case EditorOption.InvertCameraY: return "settings.controller.invert-camera-y";
      case EditorOption.InvertCameraX: return "settings.controller.invert-camera-x";
      case EditorOption.WheelZoom: return "settings.camera.wheel-zoom";
      // None and SwapSticks both resolve to the shared swap-sticks key.
      default: return ControllerBindingRules.SwapKey;
    }
  }

  /// <summary>
  /// Only controller input is altered: a horizontal value is negated, then negated again when
  /// invert is set, so 0.5 horizontal with invert stays 0.5.
  /// </summary>
  internal static float Axis(float value, bool controller, bool horizontal, bool invert)
    => controller ? value * (horizontal ? -1f : 1f) * (invert ? -1f : 1f) : value;
}
}
