/*
 * Normalises mouse-wheel binding paths and combines wheel deltas with zoom keys into a zoom
 * distance. It also rewrites W and S key checks in compiled code so they call a replacement
 * method. The rewrite is a Harmony transpiler step that throws when the expected pattern is not
 * found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace PrisaDex.Rebind {
/// <summary>Wheel semantics separated from Vanilla Input System delta↔scroll conversion.</summary>
internal static class ZoomInputPolicy {
  internal static bool WheelPath(string path) => !string.IsNullOrEmpty(path) && path.IndexOf("/scroll", StringComparison.OrdinalIgnoreCase) >= 0;

  /// <summary>
  /// "&lt;Mouse&gt;/scroll/y" with part "negative" and no captured direction becomes
  /// "&lt;Mouse&gt;/scroll/down", and a positive captured delta gives "/scroll/up"; up/down paths
  /// and endings such as "/scroll/x" pass through.
  /// </summary>
  internal static string CanonicalWheel(string path, string part, float capturedDirection = 0f) {
    if (!WheelPath(path) || path.EndsWith("/up", StringComparison.OrdinalIgnoreCase) ||
        path.EndsWith("/down", StringComparison.OrdinalIgnoreCase)) return path;
    if (!path.EndsWith("/y", StringComparison.OrdinalIgnoreCase) &&
        !path.EndsWith("/scroll", StringComparison.OrdinalIgnoreCase)) return path;
    int scroll = path.IndexOf("/scroll", StringComparison.OrdinalIgnoreCase);
    bool up = capturedDirection > 0f || (capturedDirection == 0f && part == "positive");
    return path.Substring(0, scroll) + "/scroll/" + (up ? "up" : "down");
  }

  internal static int Direction(string part) => part == "positive" ? 1 : part == "negative" ? -1 : 0;
  /// <summary>
  /// Keeps only movement in the requested direction, clamped to 0..1: delta -0.3 gives 0.3 for down
  /// and 0 for up.
  /// </summary>
  internal static float WheelAmount(float delta, bool up) => float.IsNaN(delta) || float.IsInfinity(delta) ? 0f : Math.Min(1f, Math.Max(0f, up ? delta : -delta));

  /// <summary>Continuous keyboard plus previewed blocked wheel.</summary>
  internal static float Distance(bool zoomIn, bool zoomOut, float wheelIn, float wheelOut, float dt) {
    if (float.IsNaN(dt) || float.IsInfinity(dt) || dt < 0f) dt = 0f;
    // Keys give 8 units per second with dt capped at 0.1 s, while wheel amounts add unscaled;
    // zoomIn at dt 0.016 gives 0.128.
    return ((zoomIn ? 1 : 0) - (zoomOut ? 1 : 0)) * 8f * Math.Min(dt, .1f) + wheelIn - wheelOut;
  }
}

/// <summary>IL layout gate for the two CameraZoom W/S keyboard checks.</summary>
internal static class ZoomKeyGate {
  internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions,
      MethodInfo original, MethodInfo replacement) {
    var list = instructions.Select(i => new CodeInstruction(i)).ToList();
    int replaced = 0;
    for (int i = 1; i < list.Count; i++) {
      if (!list[i].Calls(original)) continue;
      var args = list[i - 1];
      if (args.opcode != OpCodes.Ldc_I4 && args.opcode != OpCodes.Ldc_I4_S) continue;
      // Convert handles both the sbyte operand of ldc.i4.s and the int operand of ldc.i4.
      int key = Convert.ToInt32(args.operand);
      if (key != (int)KeyCode.W && key != (int)KeyCode.S) continue;
      list[i].opcode = OpCodes.Call; list[i].operand = replacement; replaced++;
    }
    // Requiring exactly two matches makes the patch throw instead of applying partially when the
    // target method's instructions differ.
    if (replaced != 2) throw new InvalidOperationException("Camera keyboard zoom gate changed; expected exactly the two W/S checks, found " + replaced);
    return list;
  }
}
}
