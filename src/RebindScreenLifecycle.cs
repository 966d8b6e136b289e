using System;
using UnityEngine;

namespace PrisaDex.Rebind {
/// <summary>Observes real Unity scene/component activation instead of frame-count timers.</summary>
public sealed class RebindScreenLifecycle : MonoBehaviour {
  /// <summary>
  /// These run on every enable and disable, so reopening the screen fires Opened again.
  /// </summary>
  internal Action Opened, Closed;
  private void OnEnable() => Opened?.Invoke();
  private void OnDisable() => Closed?.Invoke();
}
}
