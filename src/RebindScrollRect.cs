/*
 * Scroll list that clamps each wheel delta to [-1, 1] and stops inertia before scrolling.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PrisaDex.Rebind {
/// <summary>Mouse list scroll without leaking into Vanilla ugui's camera zoom.</summary>
public sealed class RebindScrollRect : ScrollRect {
  public override void OnScroll(PointerEventData data) {
    var original = data.scrollDelta;
    // The finally block restores the caller's delta, so later handlers see the raw value.
    try {
      data.scrollDelta = new Vector2(EditorInputPolicy.Wheel(original.x), EditorInputPolicy.Wheel(original.y));
      StopMovement();
      base.OnScroll(data);
    } finally { data.scrollDelta = original; }
  }
}
}
