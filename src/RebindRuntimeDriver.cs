using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace PrisaDex.Rebind
{
    /// <summary>Real MonoBehaviour used to drive the menu after a scene has initialized.</summary>
    public sealed class RebindRuntimeDriver : MonoBehaviour
    {
        /// <summary>
        /// Forwards Unity lifecycle events to the plugin, which may outlive its own component.
        /// </summary>
        void Awake() { RebindPlugin.RuntimeStarted(); }
        void Update() { RebindPlugin.RuntimeTick(); }
        void OnApplicationQuit() { RebindPlugin.RuntimeQuit(); }
    }

    /// <summary>Observes a native page without taking ownership of its lifecycle.</summary>
    public sealed class RebindScreenLifecycle : MonoBehaviour
    {
        public Action Opened;
        public Action Closed;
        /// <summary>
        /// Opened and Closed follow the page's active state, so activation is tracked without
        /// patching the page.
        /// </summary>
        void OnEnable() { Opened?.Invoke(); }
        void OnDisable() { Closed?.Invoke(); }
    }

    /// <summary>Stops ordinary mouse/wheel scrolling from also moving the widget under it.</summary>
    public sealed class RebindScrollRect : ScrollRect
    {
        /// <summary>
        /// Empty override; the wheel does not scroll this list.
        /// </summary>
        public override void OnScroll(PointerEventData data) { }
    }
}
