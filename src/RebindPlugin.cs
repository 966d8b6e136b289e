/*
 * Adds an in-game editor for keyboard, mouse and controller bindings to the settings screen, and
 * reshapes camera zoom and camera axis input. Awake loads the saved store, installs Harmony
 * patches for input blocking, zoom, camera axes and the settings tabs, then hooks Input System
 * callbacks and attaches a runtime driver whose RuntimeTick runs Tick. Discover collects actions
 * from registered providers and the game's controls asset into tracked, records baselines,
 * reapplies stored overrides and rebuilds the flat slot list, which both editor surfaces group
 * into rows. A capture runs through QueueCapture, a delayed StartCapture and an interactive
 * rebinding whose result passes through Conflicts to Change or SwapBindings, which write the store
 * and apply overrides. While the editor is open, input is blocked and enabled actions are
 * suspended; they are restored after a short release delay once it closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace PrisaDex.Rebind
{
    /// <summary>
    /// The same id is used for the Harmony instance in Awake, so UnpatchSelf in Shutdown removes
    /// only the patches made here.
    /// </summary>
    [BepInPlugin("prisadex.rebind", "FATE Rebind", "0.1.19")]
    public sealed class RebindPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Field references into private camera fields. ApplyNormalizedZoom reads and writes the
        /// zoom target through them, takes the clamp bounds from the minimum and maximum zoom, and
        /// reads the followed agent.
        /// </summary>
        private static readonly AccessTools.FieldRef<Cleverous.Prodigy.ProdigyCamera, Vector3> ZoomTarget =
            AccessTools.FieldRefAccess<Cleverous.Prodigy.ProdigyCamera, Vector3>("targetZoomAmount");
        private static readonly AccessTools.FieldRef<Cleverous.Prodigy.ProdigyCamera, Vector3> ZoomMinimum =
            AccessTools.FieldRefAccess<Cleverous.Prodigy.ProdigyCamera, Vector3>("camMinZoom");
        private static readonly AccessTools.FieldRef<Cleverous.Prodigy.ProdigyCamera, Vector3> ZoomMaximum =
            AccessTools.FieldRefAccess<Cleverous.Prodigy.ProdigyCamera, Vector3>("camMaxZoom");
        private static readonly AccessTools.FieldRef<Cleverous.Prodigy.ProdigyCamera, Cleverous.Prodigy.IAgent> ZoomFollow =
            AccessTools.FieldRefAccess<Cleverous.Prodigy.ProdigyCamera, Cleverous.Prodigy.IAgent>("m_follow");
        /// <summary>
        /// When true, the mouse wheel drives zoom and the native zoom bindings are hidden from the
        /// list. When false, the keyboard and mouse button routes in zoomRoutes drive zoom instead.
        /// </summary>
        private bool wheelZoomEnabled = true;
        /// <summary>
        /// Cached zoom routes. They are rebuilt only when zoomRoutesDirty is set (by an option
        /// change or a BoundControlsChanged notification) or when the zoom action instance changes.
        /// </summary>
        private ZoomRoute[] zoomRoutes = Array.Empty<ZoomRoute>();
        private bool zoomRoutesDirty = true;
        /// <summary>
        /// Frame in which the wheel was last read, so the scroll is applied at most once per frame
        /// even if the camera Update prefix runs more than once.
        /// </summary>
        private int zoomWheelFrame = -1;
        private bool invertCameraX;
        private bool invertCameraY;
        private InputAction zoomAction;
        /// <summary>
        /// The selection last drawn by UpdateControllerFocus. A value of -1 forces the next call to
        /// redraw markers and outlines.
        /// </summary>
        private int focusDrawIndex = -1;
        private int focusDrawColumn = -1;
        private int focusDrawDialog = -1;
        /// <summary>
        /// TickInputMode is called both from onAfterUpdate and from Tick; this frame stamp keeps it
        /// to one pass per frame.
        /// </summary>
        private int detectionFrame = -1;
        private bool controllerMode;
        /// <summary>
        /// String snapshot of everything the controller surface shows. Null forces
        /// RefreshControllerEditor to rebuild. nativeSignature plays the same role for the keyboard
        /// surface.
        /// </summary>
        private string controllerSignature;
        /// <summary>
        /// Rows currently displayed on the controller surface. controllerIndex indexes into it, and
        /// controllerViews and controllerRects run parallel to it.
        /// </summary>
        private BindingRow[] controllerRows = Array.Empty<BindingRow>();
        private readonly List<ControllerRowView> controllerViews = new List<ControllerRowView>();
        private readonly List<RectTransform> controllerRects = new List<RectTransform>();
        private readonly List<Button> controllerDialogButtons = new List<Button>();
        private int controllerIndex;
        private int controllerColumn;
        private int controllerDialog;
        /// <summary>
        /// Last vertical navigation direction (-1, 0 or 1), used to tell a new press from
        /// autorepeat. swapAxisDirection holds the last lateral direction, for edge-triggered
        /// option changes.
        /// </summary>
        private int navDirection;
        private int swapAxisDirection;
        /// <summary>
        /// Controller input is ignored until this unscaled time, so the press that switched mode or
        /// opened the editor does not also act on it.
        /// </summary>
        private float inputGuardUntil;
        private float nextNavAt;
        /// <summary>
        /// Seconds the east button has been held during a running capture; past a threshold it
        /// cancels the capture.
        /// </summary>
        private float cancelHold;
        private string search = "";
        /// <summary>
        /// Stick values from the previous detection pass. Only a stick that has moved since then
        /// counts as controller activity.
        /// </summary>
        private Vector2 previousLeft;
        private Vector2 previousRight;
        /// <summary>
        /// Loaded gamepad icon set found by reflection, plus a cache of sprites keyed by icon field
        /// name.
        /// </summary>
        private UnityEngine.Object gamepadIconSet;
        private readonly Dictionary<string, Sprite> padIcons = new Dictionary<string, Sprite>();
        /// <summary>
        /// Root of the editor inside the settings screen that is currently shown, or null when
        /// detached.
        /// </summary>
        private GameObject nativeRoot;
        private string nativeSignature;
        /// <summary>
        /// The native text and button components copied by Caption and StyleNativeButton to match
        /// the game's look. Any of them may be null if none was found.
        /// </summary>
        private TextMeshProUGUI nativeFont;
        private Button nativeButton;
        private Button nativeFancyButton;
        /// <summary>
        /// Every action currently known, keyed by InputAction. Discover rebuilds it.
        /// </summary>
        private readonly Dictionary<InputAction, RegisteredAction> tracked = new Dictionary<InputAction, RegisteredAction>();
        /// <summary>
        /// For each action, the override path first seen for each binding key. A reset restores
        /// these values instead of clearing the override.
        /// </summary>
        private readonly Dictionary<InputAction, Dictionary<string, string>> baselines = new Dictionary<InputAction, Dictionary<string, string>>();
        /// <summary>
        /// Actions this plugin disabled and must re-enable later. Suspend, StartCapture and
        /// Discover add to it; RestoreActions and RestoreCaptureAction empty it.
        /// </summary>
        private readonly HashSet<InputAction> suspended = new HashSet<InputAction>();
        /// <summary>
        /// One entry per non-composite binding with a distinct key, rebuilt at the end of each
        /// Discover.
        /// </summary>
        private readonly List<BindingSlot> slots = new List<BindingSlot>();
        /// <summary>
        /// Static access for the Harmony patch methods, which are static. It is null after
        /// Shutdown, and the patches check for that.
        /// </summary>
        private static RebindPlugin instance;
        private BindingStore store;
        private string status = "Click a binding to change it. Changes save automatically.";
        private bool open;
        /// <summary>
        /// Set while the plugin changes bindings itself, so ActionChanged ignores the notifications
        /// this causes. suspending does the same for Disable and Enable calls made in Suspend and
        /// RestoreActions.
        /// </summary>
        private bool changing;
        private bool suspending;
        /// <summary>
        /// The running interactive rebinding, or null. captureSlot is the slot queued or being
        /// captured, and captureAt is the delayed start time, 0 when no start is pending.
        /// </summary>
        private InputActionRebindingExtensions.RebindingOperation operation;
        private BindingSlot captureSlot;
        private float captureAt;
        /// <summary>
        /// Escape presses before this time are ignored by Tick, so the Escape that cancelled a
        /// capture does not also close the menu.
        /// </summary>
        private float cancelHandledUntil;
        /// <summary>
        /// A captured path that conflicts with other bindings, held until the user keeps both,
        /// swaps or cancels.
        /// </summary>
        private BindingSlot candidate;
        private string candidatePath;
        /// <summary>
        /// Time of the next Discover; 0 runs it on the next idle Tick. releaseAt keeps input
        /// blocked briefly after the editor closes.
        /// </summary>
        private float nextDiscover;
        private float releaseAt;
        private Harmony harmony;
        private static readonly Color Gold = new Color(.92f,.72f,.38f);
        private static readonly Color Panel = new Color(.1f,.075f,.055f,.99f);
        /// <summary>
        /// Static so it survives across instances. Once set, EnsureDriver stops attaching drivers
        /// and RuntimeQuit does not run Shutdown again.
        /// </summary>
        private static bool quitting;
        /// <summary>
        /// Instance ids of tab components whose install failure has already been logged.
        /// </summary>
        private readonly HashSet<int> reportedUiErrors = new HashSet<int>();
        /// <summary>
        /// Maps each native settings screen to the editor root built inside it, so each screen gets
        /// one editor.
        /// </summary>
        private readonly Dictionary<GameObject, GameObject> installedScreens = new Dictionary<GameObject, GameObject>();
        /// <summary>
        /// Native graphics hidden behind the editor, with their previous enabled state, so
        /// DestroyNativeEditors can restore them.
        /// </summary>
        private readonly Dictionary<Graphic, bool> referenceGraphics = new Dictionary<Graphic, bool>();
        private Component controlsScreen;
        private Component settingsTabs;
        private bool swapControllerSticks;

        /// <summary>
        /// Reads the three camera flags from the store. The stick swap flag is read separately in
        /// Awake.
        /// </summary>
        private void LoadCameraOptions()
        {
            wheelZoomEnabled = ReadOption(EditorOption.WheelZoom);
            invertCameraX = ReadOption(EditorOption.InvertCameraX);
            invertCameraY = ReadOption(EditorOption.InvertCameraY);
        }
        /// <summary>
        /// A stored "1" gives true and any other stored text gives false. A missing key falls back
        /// to the policy default, so an unsaved option follows EditorPreferencePolicy.Default.
        /// </summary>
        private bool ReadOption(EditorOption option)
        {
            string raw;
            return !store.TryGet(EditorPreferencePolicy.Key(option), out raw)
                ? EditorPreferencePolicy.Default(option)
                : raw == "1";
        }
        /// <summary>
        /// Any option not matched earlier, including None, reads as invertCameraY.
        /// </summary>
        private bool OptionValue(EditorOption option) => option switch
        {
            EditorOption.WheelZoom => wheelZoomEnabled,
            EditorOption.InvertCameraX => invertCameraX,
            EditorOption.SwapSticks => swapControllerSticks,
            _ => invertCameraY
        };
        /// <summary>
        /// SwapSticks and None are not handled here; the stick swap is stored and applied by
        /// SetSwapSticks.
        /// </summary>
        private void AssignOption(EditorOption option, bool value)
        {
            if (option == EditorOption.WheelZoom) wheelZoomEnabled = value;
            else if (option == EditorOption.InvertCameraX) invertCameraX = value;
            else if (option == EditorOption.InvertCameraY) invertCameraY = value;
        }
        /// <summary>
        /// Persists an option as "1" or "0" and updates the field only after Save succeeds. On
        /// failure, the previous stored text is put back (or the key removed) and the field
        /// restored. Either way, both surfaces are forced to rebuild.
        /// </summary>
        private void SetEditorOption(EditorOption option, bool value)
        {
            if (option == EditorOption.SwapSticks) { SetSwapSticks(value); return; }
            // Setting the current value is a no-op, so repeated toggles to the same state never
            // rewrite the file.
            if (option == EditorOption.None || OptionValue(option) == value) return;
            var key = EditorPreferencePolicy.Key(option); bool oldValue = OptionValue(option);
            bool had = store.TryGet(key, out string oldText);
            try
            {
                store.Set(key, value ? "1" : "0"); store.Save(); AssignOption(option, value);
                status = option == EditorOption.WheelZoom
                    ? (value ? "Wheel zoom on. Zoom bindings are hidden." : "Wheel zoom off. Assign zoom buttons under Camera.")
                    : "Camera axis preference saved.";
            }
            catch (Exception ex)
            {
                if (had) store.Set(key, oldText); else store.Remove(key);
                AssignOption(option, oldValue); status = "Could not save camera option: " + ex.Message; Logger.LogError(ex);
            }
            // The wheel option decides which zoom routes apply and whether native zoom rows show,
            // so routes are rebuilt and both signatures cleared.
            zoomRoutesDirty = true;
            nativeSignature = controllerSignature = null;
        }
        /// <summary>
        /// Postfixes on the broker's rotate and zoom input getters. The zoom getter is treated as
        /// the vertical camera axis for inversion.
        /// </summary>
        private void InstallCameraAxisHooks()
        {
            harmony.Patch(AccessTools.PropertyGetter(typeof(Cleverous.Prodigy.Input.InputBroker),
                    nameof(Cleverous.Prodigy.Input.InputBroker.CameraRotateInputValue)),
                postfix: new HarmonyMethod(typeof(RebindPlugin), nameof(CameraHorizontalAxis)));
            harmony.Patch(AccessTools.PropertyGetter(typeof(Cleverous.Prodigy.Input.InputBroker),
                    nameof(Cleverous.Prodigy.Input.InputBroker.CameraZoomInputValue)),
                postfix: new HarmonyMethod(typeof(RebindPlugin), nameof(CameraVerticalAxis)));
        }
        /// <summary>
        /// Passes the value through EditorPreferencePolicy.Axis together with whether the broker is
        /// in Player behaviour and the matching invert flag. The value is left alone when no plugin
        /// instance exists.
        /// </summary>
        private static void CameraHorizontalAxis(Cleverous.Prodigy.Input.InputBroker __instance, ref float __result)
        {
            if (instance != null)
                __result = EditorPreferencePolicy.Axis(__result,
                    __instance.LocalInputBehavior == Cleverous.Prodigy.Input.InputBroker.InputBehavior.Player,
                    horizontal: true, instance.invertCameraX);
        }
        private static void CameraVerticalAxis(Cleverous.Prodigy.Input.InputBroker __instance, ref float __result)
        {
            if (instance != null)
                __result = EditorPreferencePolicy.Axis(__result,
                    __instance.LocalInputBehavior == Cleverous.Prodigy.Input.InputBroker.InputBehavior.Player,
                    horizontal: false, instance.invertCameraY);
        }
        /// <summary>
        /// Three patches. A prefix on camera Update applies this plugin's zoom, a transpiler on the
        /// same method rewrites its held-key checks, and a prefix on OnCamZoomInput decides whether
        /// the native zoom event runs.
        /// </summary>
        private void InstallZoomBindings()
        {
            harmony.Patch(AccessTools.Method(typeof(Cleverous.Prodigy.ProdigyCamera), "Update"),
                prefix: new HarmonyMethod(typeof(RebindPlugin), nameof(ApplyNormalizedZoom)),
                transpiler: new HarmonyMethod(typeof(RebindPlugin), nameof(RewriteZoomKeyGate)));
            harmony.Patch(AccessTools.Method(typeof(Cleverous.Prodigy.ProdigyCamera), "OnCamZoomInput"),
                prefix: new HarmonyMethod(typeof(RebindPlugin), nameof(AllowNativeZoomEvent)));
            Logger.LogInfo("REBIND_ZOOM_INSTALLED: directional wheel and consistent keyboard/mouse zoom.");
        }
        /// <summary>
        /// Hands ZoomKeyGate.Rewrite the Input.GetKey(KeyCode) method and DisableNativeHeldZoom.
        /// The replacement ignores its key and returns false.
        /// </summary>
        private static IEnumerable<CodeInstruction> RewriteZoomKeyGate(IEnumerable<CodeInstruction> instructions) =>
            ZoomKeyGate.Rewrite(instructions, AccessTools.Method(typeof(Input), nameof(Input.GetKey), new[] { typeof(KeyCode) }),
                AccessTools.Method(typeof(RebindPlugin), nameof(DisableNativeHeldZoom)));
        private static bool DisableNativeHeldZoom(KeyCode unused) => false;
        /// <summary>
        /// A Harmony prefix that returns false skips the original. The native zoom event therefore
        /// runs unless a broker exists and is in Editor behaviour, where ApplyNormalizedZoom
        /// handles zoom instead.
        /// </summary>
        private static bool AllowNativeZoomEvent()
        {
            var native = SingletonBehaviour<Cleverous.Prodigy.Input.InputBroker>.Instance;
            return native == null || native.LocalInputBehavior != Cleverous.Prodigy.Input.InputBroker.InputBehavior.Editor;
        }
        /// <summary>
        /// Identifies the game's own CameraZoom action by its action and map names.
        /// </summary>
        private static bool NativeZoom(InputAction action) =>
            action?.name == "CameraZoom" && action.actionMap?.name == "CharacterInputs";
        /// <summary>
        /// Builds button routes for keyboard and mouse zoom. Composite bindings and bindings whose
        /// name gives no direction are skipped, wheel paths are canonicalised and then excluded
        /// (the wheel is read directly), and each remaining path is resolved to the connected
        /// keyboard and mouse ButtonControls.
        /// </summary>
        private void PrepareZoomRoutes(InputAction action)
        {
            if (action == zoomAction && !zoomRoutesDirty) return;
            zoomAction = action;
            var routes = new List<ZoomRoute>();
            foreach (var binding in action.bindings)
            {
                int direction = ZoomInputPolicy.Direction(binding.name);
                if (binding.isComposite || direction == 0) continue;
                string path = ZoomInputPolicy.CanonicalWheel(binding.effectivePath, binding.name);
                if (!BindingPresentation.IsMouseKeyboardPath(path) || string.IsNullOrEmpty(path) || ZoomInputPolicy.WheelPath(path)) continue;
                using InputControlList<InputControl> found = InputSystem.FindControls(path);
                var buttons = found.OfType<ButtonControl>()
                    .Where(c => c.device is Keyboard || c.device is Mouse).ToArray();
                // A path that matches no connected keyboard or mouse button adds no route, so that
                // binding has no zoom effect until the routes are rebuilt.
                if (buttons.Length == 0) continue;
                routes.Add(new ZoomRoute { Direction = direction, Buttons = buttons });
            }
            zoomRoutes = routes.ToArray(); zoomRoutesDirty = false;
        }
        /// <summary>
        /// Runs before the camera Update. It exits unless a plugin instance exists, input is not
        /// blocked, no blocking menu or item drag is active, the broker is in Editor behaviour, the
        /// zoom action is enabled, and the followed agent is alive and has a transform. It then
        /// gathers wheel or button input, turns it into a distance and moves the target zoom z
        /// within the camera's bounds.
        /// </summary>
        private static void ApplyNormalizedZoom(Cleverous.Prodigy.ProdigyCamera __instance)
        {
            var self = instance; if (self == null || BlocksInput || Tableflip.InputBlocker.AnyBlockingUiMenuIsOpen || Tableflip.InventoryUI.IsDraggingItem) return;
            var broker = SingletonBehaviour<Cleverous.Prodigy.Input.InputBroker>.Instance;
            if (broker == null || broker.LocalInputBehavior != Cleverous.Prodigy.Input.InputBroker.InputBehavior.Editor) return;
            var action = broker.Inputs?.CharacterInputs.CameraZoom; if (action == null || !action.enabled) return;
            var agent = ZoomFollow(__instance); if (agent == null || agent.Vitals == null || agent.Vitals.IsDead || agent.MyTransform == null) return;
            bool increase = false, decrease = false; float wheelUp = 0f, wheelDown = 0f;
            // Only the first call in a frame reads the wheel, so the same scroll is not applied
            // twice. Held buttons are not gated this way.
            bool firstWheel = self.zoomWheelFrame != Time.frameCount; self.zoomWheelFrame = Time.frameCount;
            if (self.wheelZoomEnabled)
            {
                if (Mouse.current is { } wheel && firstWheel)
                {
                    // The signed vertical scroll is split by WheelAmount into an up amount and a
                    // down amount, and Distance receives both.
                    float direction = wheel.scroll.ReadValue().y;
                    wheelUp = ZoomInputPolicy.WheelAmount(direction, true);
                    wheelDown = ZoomInputPolicy.WheelAmount(direction, false);
                }
            }
            else
            {
                self.PrepareZoomRoutes(action);
                foreach (var route in self.zoomRoutes)
                {
                    if (route.Buttons == null) continue;
                    foreach (var button in route.Buttons)
                        if (button.isPressed)
                        {
                            // Pressing any button in a route sets that route's direction. Pressing
                            // opposite routes together sets both flags, and Distance resolves the
                            // pair.
                            if (route.Direction > 0) increase = true; else decrease = true;
                            break;
                        }
                }
            }
            // unscaledDeltaTime keeps held-button zoom speed independent of the game's time scale.
            // A zero result leaves the target untouched.
            float delta = ZoomInputPolicy.Distance(increase, decrease, wheelUp, wheelDown, Time.unscaledDeltaTime); if (delta == 0f) return;
            var target = ZoomTarget(__instance); var minimum = ZoomMinimum(__instance); var maximum = ZoomMaximum(__instance);
            // Min and Max make the clamp work whichever of the two bounds is larger. For example,
            // with bounds -20 and -5, a target of -6 plus a delta of 3 gives -3, which clamps to
            // -5.
            float minZ = minimum.z, maxZ = maximum.z; target.z = Mathf.Clamp(target.z + delta, Math.Min(minZ, maxZ), Math.Max(minZ, maxZ));
            ZoomTarget(__instance) = target;
        }
        /// <summary>
        /// Looked up by name on each access; callers must ensure nativeRoot is set.
        /// </summary>
        private Transform ControllerSurface => nativeRoot.transform.Find("ControllerSurface");
        /// <summary>
        /// An editable controller slot is not read-only, is in the Controller group, and either has
        /// a controller button as its original path, or has no original path and belongs to a
        /// button-like action: one on the native button list for game actions, or of Button type
        /// for others.
        /// </summary>
        private bool IsControllerSlot(BindingSlot slot) =>
            !slot.ReadOnly && slot.Group == "Controller" &&
            (ControllerBindingRules.ButtonPath(slot.Original) ||
                (string.IsNullOrEmpty(slot.Original) &&
                    (slot.Entry.Owner == "game"
                        ? ControllerBindingRules.NativeButtonAction(slot.Map, slot.Action.name)
                        : slot.Action.type == InputActionType.Button)));
        private BindingSlot[] ControllerSlots() => slots.Where(IsControllerSlot).ToArray();
        /// <summary>
        /// onAfterUpdate lets detection see device state right after each Input System update, even
        /// while Tick is not running.
        /// </summary>
        private void InstallControllerInput() { InputSystem.onAfterUpdate += TickInputMode; }
        /// <summary>
        /// Switches between controller and keyboard/mouse modes. Controller activity is any gamepad
        /// button pressed this frame, or a stick beyond 0.55 magnitude that moved more than 0.25
        /// since the last pass. For example, a left stick going from (0,0) to (0.7,0) counts, but
        /// holding it at (0.7,0) the next frame does not. Controller activity wins when both kinds
        /// happen in the same frame.
        /// </summary>
        private void TickInputMode()
        {
            if (detectionFrame == Time.frameCount) return;
            detectionFrame = Time.frameCount;
            var gamepad = Gamepad.current; var mouse = Mouse.current; var keyboard = Keyboard.current;
            // Losing the gamepad while in controller mode cancels any capture and falls back to
            // keyboard mode at once.
            if (controllerMode && gamepad == null) { CancelCapture(); SetControllerMode(false); return; }
            var left = gamepad?.leftStick.ReadValue() ?? Vector2.zero;
            var right = gamepad?.rightStick.ReadValue() ?? Vector2.zero;
            bool controllerActivity =
                gamepad?.allControls.OfType<ButtonControl>().Any(button => button.wasPressedThisFrame) == true ||
                (left.magnitude > 0.55f && (left - previousLeft).magnitude > 0.25f) ||
                (right.magnitude > 0.55f && (right - previousRight).magnitude > 0.25f);
            // The previous stick values are stored before the capture check, so a stick held
            // during a capture does not register as fresh motion once the capture ends.
            previousLeft = left; previousRight = right;
            // No mode switch happens while a capture is pending, running or awaiting a conflict
            // choice, so the control being captured cannot flip the surface.
            if (operation != null || captureAt > 0 || candidate != null) return;
            // Mouse delta counts only when its squared length exceeds 36, that is, movement beyond
            // 6 units in one update.
            bool keyboardActivity = mouse?.leftButton.wasPressedThisFrame == true ||
                mouse?.rightButton.wasPressedThisFrame == true || mouse?.middleButton.wasPressedThisFrame == true ||
                mouse?.scroll.ReadValue().sqrMagnitude > 0f || mouse?.delta.ReadValue().sqrMagnitude > 36f ||
                keyboard?.anyKey.wasPressedThisFrame == true;
            if (controllerActivity) SetControllerMode(true);
            else if (keyboardActivity) SetControllerMode(false);
        }
        /// <summary>
        /// Resets selection, navigation and dialog state, clears both signatures and starts the
        /// input guard. While open, it also restores every suspended action and suspends the
        /// currently enabled set again, because Suspend exempts Menu and UI maps only in keyboard
        /// mode, before showing the matching surface.
        /// </summary>
        private void SetControllerMode(bool value)
        {
            if (controllerMode == value) return;
            controllerMode = value; controllerIndex = controllerColumn = controllerDialog = navDirection = swapAxisDirection = 0; controllerSignature = nativeSignature = null;
            inputGuardUntil = Time.unscaledTime + 0.18f;
            Logger.LogInfo("REBIND_INPUT_MODE: " + (value ? "controller" : "keyboard/mouse"));
            if (open && value) EventSystem.current?.SetSelectedGameObject(null);
            if (open) { RestoreActions(); foreach (var action in InputSystem.ListEnabledActions()) Suspend(action); ApplyInputSurface(); }
        }
        /// <summary>
        /// Shows exactly one of the two surfaces under nativeRoot, according to controllerMode.
        /// </summary>
        private void ApplyInputSurface()
        {
            if (nativeRoot == null) return;
            KeyboardSurface.gameObject.SetActive(!controllerMode);
            ControllerSurface.gameObject.SetActive(controllerMode);
        }
        /// <summary>
        /// Layout uses fractional anchors of the editor root. The status caption and the Dialog box
        /// share one rectangle; the status text is blanked while a conflict dialog is shown.
        /// </summary>
        private void BuildControllerSurface(Transform parent)
        {
            var root = Box(parent, "ControllerSurface", 0, 0, 1, 1);
            Caption(root, "FATE REBIND — CONTROLLER", .02f, .92f, .98f, .99f, 24);
            Caption(root, "Action", .03f, .86f, .39f, .91f, 16); Caption(root, "Primary", .43f, .86f, .61f, .91f, 16); Caption(root, "Secondary", .68f, .86f, .86f, .91f, 16);
            CreateScrollList(root, "Actions", .02f, .20f, .98f, .86f);
            Caption(root, "", .02f, .11f, .98f, .18f, 16).name = "Controller status"; Box(root, "Dialog", .02f, .11f, .98f, .18f);
            ControllerHints(Box(root, "Hints", .02f, .015f, .98f, .09f));
        }
        /// <summary>
        /// Rebuilds the controller list only when its signature changes; otherwise it just redraws
        /// focus. The signature includes whether icons were found, option states, status, provider
        /// values, capture and candidate keys, and every controller slot path. The scroll offset is
        /// saved before the rebuild and restored after it.
        /// </summary>
        private void RefreshControllerEditor(bool force = false)
        {
            var target = ControllerSlots(); bool iconsFound = GamepadIcon("<Gamepad>/buttonSouth") != null;
            var sig = iconsFound + "|" + swapControllerSticks + "|" + invertCameraX + "|" + invertCameraY + "|" + status + "|" + string.Join(";", ProviderToggles().Select(t => t.Id + ":" + t.Value)) + "|" + string.Join(";", ProviderSliders().Select(s => s.Id + ":" + s.Value)) + "|" + captureSlot?.Key + "|" + candidate?.Key + "|" + string.Join(";", target.Select(s => s.Key + ":" + s.Path));
            if (!force && sig == controllerSignature) { UpdateControllerFocus(false); return; }
            controllerSignature = sig;
            var areaScroll = ControllerSurface.Find("Actions").GetComponent<ScrollRect>(); float savedY = areaScroll.content.anchoredPosition.y;
            var rows = areaScroll.content; ClearChildren(rows);
            // The index is clamped because the row count can shrink between rebuilds. For example,
            // 10 rows with index 12 gives 9, and an empty list gives 0.
            controllerViews.Clear(); controllerRects.Clear(); controllerRows = VisibleRows(); controllerIndex = Mathf.Clamp(controllerIndex, 0, Math.Max(0, controllerRows.Length - 1));
            float y = 0f; string currentSection = null;
            foreach (var entry in controllerRows)
            {
                // Rows are distinct objects, so IndexOf yields the row's position; the click
                // closure below captures it.
                int index = Array.IndexOf(controllerRows, entry);
                // Consecutive rows with the same section share one heading. Mod rows are prefixed
                // with their owner name unless they are option rows. Headings take 40 px in a 48
                // px step, with an extra 18 px before every heading except the first, and rows
                // take 55 px in a 62 px step.
                string section = (entry.Owner != "game" && !entry.IsOption ? entry.OwnerName + " / " : "") + entry.Category;
                if (section != currentSection)
                {
                    if (currentSection != null) y += 18;
                    var heading = PixelRow(rows, "Controller section", y, 40);
                    Caption(heading, section, .015f, 0, .99f, 1, 24).fontStyle = FontStyles.Bold;
                    Box(heading, "Divider", .015f, 0, .99f, .025f, new Color(.68f,.49f,.24f,.6f)).GetComponent<Image>().raycastTarget = false;
                    y += 48; currentSection = section;
                }
                var row = PixelRow(rows, "Controller action", y, 55); y += 62; controllerRects.Add(row);
                var view = new ControllerRowView { Option = entry.Option, ProviderToggle = entry.ProviderToggle, ProviderSlider = entry.ProviderSlider };
                controllerViews.Add(view);
                var focus = Box(row, "Controller focus", 0, .10f, .008f, .90f, Gold); focus.GetComponent<Image>().raycastTarget = false;
                view.Marker = focus.gameObject;
                Caption(row, entry.Label, .025f, 0, .37f, 1, 18).color = new Color(.91f,.87f,.79f);
                // A slider row shows only its value text here; it is changed with left and right
                // in TickController, not by a widget.
                if (entry.ProviderSlider != null)
                {
                    view.ValueLabel = Caption(row, entry.ProviderSlider.Text, .70f, 0, .98f, 1, 18);
                    view.ValueLabel.alignment = TextAlignmentOptions.MidlineRight;
                }
                else if (entry.HasToggle)
                    view.Toggle = entry.IsProviderToggle
                        ? ProviderCheckbox(row, entry.ProviderToggle, operation == null && captureAt == 0 && candidate == null)
                        : ControllerCheckbox(row, entry.Option, operation == null && captureAt == 0 && candidate == null);
                else
                {
                    // Column 0 shows the row's first input and column 1 its second. A missing
                    // input leaves the cell disabled and showing a dash.
                    for (int column = 0; column < 2; column++)
                    {
                        // The for loop variable is shared by every iteration, so the lambda
                        // captures the copy c instead of column.
                        int c = column; var slot = entry.Inputs.ElementAtOrDefault(column);
                        var button = Control(row, "", column == 0 ? .40f : .66f, .06f, column == 0 ? .62f : .88f, .94f, () =>
                        {
                            // Clicks are ignored during the input guard and while a capture is
                            // pending, running or awaiting a conflict choice.
                            if (Time.unscaledTime < inputGuardUntil || operation != null || captureAt > 0 || candidate != null) return;
                            controllerIndex = index; controllerColumn = c; QueueControllerBinding();
                        }, true);
                        button.interactable = slot != null; FillGamepadCell(button, slot);
                        if (column == 0) view.Primary = button.GetComponentInChildren<Outline>(); else view.Secondary = button.GetComponentInChildren<Outline>();
                    }
                    // Reset passes null with reset set to true, which deletes each stored override
                    // and restores the baseline path.
                    var reset = Control(row, "Reset", .90f, .12f, 1, .88f, () => { foreach (var item in entry.Inputs) Change(item, null, true); });
                    reset.interactable = operation == null && captureAt == 0 && candidate == null;
                }
            }
            // The content height is at least 70 px, so an empty list still has a valid scroll
            // rectangle.
            rows.sizeDelta = new Vector2(0, Mathf.Max(70, y));
            var dialog = ControllerSurface.Find("Dialog"); ClearChildren(dialog); controllerDialogButtons.Clear();
            // The dialog buttons are added in the order Keep both, Swap, Cancel, so
            // controllerDialog values 0 to 2 address them directly.
            if (candidate != null)
            {
                controllerDialogButtons.Add(Control(dialog, "Keep both", 0, 0, .32f, 1, () => { Change(candidate, candidatePath); candidate = null; }));
                var conflicts = Conflicts(candidate, candidatePath);
                // Conflicts are recomputed at click time, and the swap happens only when exactly
                // one slot still conflicts; otherwise the candidate is just dropped.
                var swap = Control(dialog, "Swap", .34f, 0, .66f, 1, () => { var current = Conflicts(candidate, candidatePath); if (current.Length == 1) SwapBindings(candidate, current[0], candidatePath, candidate.Path); candidate = null; });
                swap.interactable = conflicts.Length == 1 && !conflicts[0].ReadOnly;
                controllerDialogButtons.Add(swap);
                controllerDialogButtons.Add(Control(dialog, "Cancel", .68f, 0, 1, 1, () => { CancelCapture(); status = "Previous binding kept."; }));
            }
            // The status line is blank while the conflict dialog occupies its area, shows status
            // during a capture, and otherwise hides the default keyboard prompt that starts with
            // "Click a binding".
            ControllerSurface.Find("Controller status").GetComponent<TextMeshProUGUI>().text = candidate != null ? "" : operation != null || captureAt > 0 ? status : status.StartsWith("Click a binding", StringComparison.Ordinal) ? "" : status;
            var hints = ControllerSurface.Find("Hints"); ClearChildren(hints); ControllerHints(hints);
            // ForceUpdateCanvases makes the new row and viewport heights valid before the saved
            // offset is clamped. For example, with content 800, viewport 500 and a saved offset of
            // 400, the offset becomes 300.
            Canvas.ForceUpdateCanvases(); areaScroll.content.anchoredPosition = new Vector2(0, Mathf.Clamp(savedY, 0, Mathf.Max(0, rows.rect.height - areaScroll.viewport.rect.height)));
            // Resetting the drawn index forces the fresh views to receive their markers.
            focusDrawIndex = -1; UpdateControllerFocus(false);
        }
        /// <summary>
        /// Redraws the selection marker, column outlines and dialog emphasis only when the
        /// selection changed or scrolling was requested. It also syncs toggles and slider labels
        /// from their current values. With scrollTo, it moves the list just enough to show the
        /// selected row completely.
        /// </summary>
        private void UpdateControllerFocus(bool scrollTo)
        {
            if (!NativeEditorActive || !controllerMode) return;
            if (!scrollTo && focusDrawIndex == controllerIndex && focusDrawColumn == controllerColumn && focusDrawDialog == controllerDialog) return;
            focusDrawIndex = controllerIndex; focusDrawColumn = controllerColumn; focusDrawDialog = controllerDialog;
            for (int index = 0; index < controllerViews.Count; index++)
            {
                var view = controllerViews[index]; bool selected = index == controllerIndex;
                view.Marker.SetActive(selected); if (view.Toggle != null) view.Toggle.SetIsOnWithoutNotify(view.ProviderToggle != null ? view.ProviderToggle.Value : OptionValue(view.Option));
                if (view.ValueLabel != null && view.ProviderSlider != null) view.ValueLabel.text = view.ProviderSlider.Text;
                if (view.Primary != null) view.Primary.effectColor = selected && controllerColumn == 0 ? Gold : new Color(.47f,.37f,.24f,.85f);
                if (view.Secondary != null) view.Secondary.effectColor = selected && controllerColumn == 1 ? Gold : new Color(.47f,.37f,.24f,.85f);
            }
            for (int index = 0; index < controllerDialogButtons.Count; index++)
                controllerDialogButtons[index].GetComponentInChildren<TextMeshProUGUI>().fontStyle = index == controllerDialog ? FontStyles.Bold : FontStyles.Normal;
            if (!scrollTo || controllerIndex >= controllerRects.Count) return;
            var scroll = ControllerSurface.Find("Actions").GetComponent<ScrollRect>(); var row = controllerRects[controllerIndex];
            // Rows sit at anchoredPosition.y equal to minus their offset, so rowTop is the pixel
            // offset from the top. For example, with a viewport of 400 and a scroll of 0, a row at
            // 420 with height 55 ends at 475, which exceeds 400, so the scroll becomes 75.
            float rowTop = -row.anchoredPosition.y, rowBottom = rowTop + row.rect.height;
            float scrollY = scroll.content.anchoredPosition.y;
            if (rowTop < scrollY) scrollY = rowTop; else if (rowBottom > scrollY + scroll.viewport.rect.height) scrollY = rowBottom - scroll.viewport.rect.height;
            scroll.StopMovement(); scroll.content.anchoredPosition = new Vector2(0, Mathf.Clamp(scrollY, 0, Mathf.Max(0, scroll.content.rect.height - scroll.viewport.rect.height)));
        }
        /// <summary>
        /// Scrolls by the right stick, with the amount taken from EditorInputPolicy.StickScroll.
        /// The selection then moves to the row whose centre is nearest the viewport centre, so it
        /// always stays on screen.
        /// </summary>
        private void ScrollController(float axis)
        {
            float amount = EditorInputPolicy.StickScroll(axis, Time.unscaledDeltaTime); if (amount == 0) return;
            var scroll = ControllerSurface.Find("Actions").GetComponent<ScrollRect>(); scroll.StopMovement();
            float scrollY = Mathf.Clamp(scroll.content.anchoredPosition.y + amount, 0, Mathf.Max(0, scroll.content.rect.height - scroll.viewport.rect.height));
            scroll.content.anchoredPosition = new Vector2(0, scrollY);
            // Selection is an actual physical row, not an inferred section or neighbouring selector.
            float viewportCenter = scrollY + scroll.viewport.rect.height * .5f;
            float best = float.MaxValue; int index = controllerIndex;
            for (int i = 0; i < controllerRects.Count; i++)
            {
                var row = controllerRects[i]; float center = -row.anchoredPosition.y + row.rect.height * .5f;
                float distance = Mathf.Abs(center - viewportCenter);
                if (distance < best) { best = distance; index = i; }
            }
            controllerIndex = index; // selected key follows a constantly visible rather than offscreen object
            UpdateControllerFocus(false);
        }
        /// <summary>
        /// Returns the slot under the selected column, or null when the row has fewer inputs than
        /// that column or when there are no rows. Option, toggle and slider rows have no inputs.
        /// </summary>
        private BindingSlot ControllerSelection()
        {
            return controllerRows.Length == 0 ? null
                : controllerRows[Mathf.Clamp(controllerIndex, 0, controllerRows.Length - 1)].Inputs.ElementAtOrDefault(controllerColumn);
        }
        /// <summary>
        /// On a toggle-style row, the south button resets a slider to its default, flips a provider
        /// toggle or flips an editor option. On a binding row, it queues a capture of the selected
        /// slot.
        /// </summary>
        private void QueueControllerBinding()
        {
            if (controllerRows.Length > 0 && controllerRows[controllerIndex].HasToggle)
            {
                var row = controllerRows[controllerIndex];
                if (row.ProviderSlider != null) row.ProviderSlider.Reset();
                else if (row.IsProviderToggle) row.ProviderToggle.SetValue(!row.ProviderToggle.Value);
                else SetEditorOption(row.Option, !OptionValue(row.Option));
                return;
            }
            var selected = ControllerSelection(); if (selected != null) QueueCapture(selected); else status = "This mod has not provided that binding slot.";
        }
        /// <summary>
        /// Per-frame controller handling for the editor, active only in controller mode with the
        /// editor shown and a gamepad present. A running capture accepts only a held-east cancel. A
        /// pending conflict accepts only dialog navigation, confirm and cancel. Otherwise it
        /// handles row and column movement, option changes, tab switching, close, assign, clear,
        /// reset and scrolling.
        /// </summary>
        private void TickController()
        {
            if (!controllerMode || !NativeEditorActive) return;
            var pad = Gamepad.current; if (pad == null) return;
            if (operation != null || captureAt > 0)
            {
                // The hold timer grows only while the operation runs and east is held, and any
                // release resets it. Passing 0.65 s takes about 40 frames at 60 fps.
                cancelHold = operation != null && pad.buttonEast.isPressed ? cancelHold + Time.unscaledDeltaTime : 0;
                if (cancelHold > .65f) { CancelCapture(); cancelHold = 0; status = "Rebinding cancelled; previous binding kept."; }
                return;
            }
            cancelHold = 0; if (Time.unscaledTime < inputGuardUntil) return;
            // The d-pad is preferred; the left stick is used when the d-pad's squared magnitude is
            // below 0.2.
            var direction = pad.dpad.ReadValue(); if (direction.sqrMagnitude < .2f) direction = pad.leftStick.ReadValue();
            // Up on the stick (positive y) maps to -1 because rows are indexed from the top.
            int vertical = direction.y > .55f ? -1 : direction.y < -.55f ? 1 : 0;
            // A new direction moves at once and then waits 0.35 s; continued holding repeats every
            // 0.14 s. Holding down moves at t, t+0.35, t+0.49 and so on.
            bool moved = vertical != 0 && (vertical != navDirection || Time.unscaledTime >= nextNavAt);
            if (moved)
            {
                nextNavAt = Time.unscaledTime + (vertical != navDirection ? .35f : .14f);
                if (candidate != null)
                {
                    // Wraps within the three dialog buttons; adding 3 keeps the value
                    // non-negative, so 0 + (-1) + 3 gives 2.
                    controllerDialog = (controllerDialog + vertical + 3) % 3;
                    // Skips a disabled button such as Swap, trying at most three times and only
                    // when all three buttons exist.
                    for (int guard = 0; guard < 3 && controllerDialogButtons.Count == 3 && !controllerDialogButtons[controllerDialog].interactable; guard++) controllerDialog = (controllerDialog + vertical + 3) % 3;
                }
                else controllerIndex = Mathf.Clamp(controllerIndex + vertical, 0, Math.Max(0, controllerRows.Length - 1));
            }
            navDirection = vertical;
            if (candidate != null)
            {
                // Confirm clicks the focused dialog button only if it exists and is enabled; any
                // other input is ignored until the choice is made.
                if (pad.buttonEast.wasPressedThisFrame) { CancelCapture(); status = "Previous binding kept."; }
                else if (pad.buttonSouth.wasPressedThisFrame && controllerDialog < controllerDialogButtons.Count && controllerDialogButtons[controllerDialog].interactable) controllerDialogButtons[controllerDialog].onClick.Invoke();
                UpdateControllerFocus(false); return;
            }
            if (controllerRows.Length > 0 && controllerRows[controllerIndex].HasToggle)
            {
                // On toggle-style rows, right raises a slider by one step or sets a toggle on, and
                // left lowers it or sets it off.
                int lateral = direction.x > .55f ? 1 : direction.x < -.55f ? -1 : 0;
                if (lateral != 0 && lateral != swapAxisDirection)
                {
                    var row = controllerRows[controllerIndex];
                    if (row.ProviderSlider != null)
                    {
                        row.ProviderSlider.SetValue(row.ProviderSlider.Value + lateral * row.ProviderSlider.Step);
                        if (controllerIndex < controllerViews.Count && controllerViews[controllerIndex].ValueLabel != null)
                            controllerViews[controllerIndex].ValueLabel.text = row.ProviderSlider.Text;
                    }
                    else if (row.IsProviderToggle) row.ProviderToggle.SetValue(lateral > 0);
                    else SetEditorOption(row.Option, lateral > 0);
                }
                swapAxisDirection = lateral; // edge-triggered: prevents autorepeat from rapidly reversing an option
            }
            else { swapAxisDirection = 0; if (direction.x > .55f) controllerColumn = 1; else if (direction.x < -.55f) controllerColumn = 0; }
            // The shoulder buttons switch settings tabs; the rest of this frame's input is
            // skipped.
            if (pad.leftShoulder.wasPressedThisFrame || pad.rightShoulder.wasPressedThisFrame) { NavigateNativeTab(pad.leftShoulder.wasPressedThisFrame ? -1 : 1); return; }
            if (pad.buttonEast.wasPressedThisFrame) { CloseControlsMenu(); return; }
            if (pad.buttonSouth.wasPressedThisFrame) QueueControllerBinding();
            else if (pad.buttonWest.wasPressedThisFrame) { var selected = ControllerSelection(); if (selected != null) Change(selected, ""); }
            else if (pad.buttonNorth.wasPressedThisFrame && controllerRows.Length > 0)
            {
                var rowToReset = controllerRows[controllerIndex];
                if (rowToReset.ProviderSlider != null) rowToReset.ProviderSlider.Reset();
                else if (rowToReset.IsProviderToggle) rowToReset.ProviderToggle.Reset();
                else if (rowToReset.IsOption) SetEditorOption(rowToReset.Option, EditorPreferencePolicy.Default(rowToReset.Option));
                else foreach (var item in rowToReset.Inputs) Change(item, null, true);
            }
            // After the south button queues a capture, the list scrolls to keep the selected row
            // visible.
            if (captureAt > 0) { UpdateControllerFocus(true); return; }
            // The right stick scrolls only on frames without vertical navigation; after a move,
            // focus scrolls to the new row.
            if (!moved) ScrollController(pad.rightStick.ReadValue().y); UpdateControllerFocus(moved);
        }
        /// <summary>
        /// Maps a control path to an icon field name and returns the sprite from the game's icon
        /// set. The set is found once among loaded objects by its south-button sprite name, and the
        /// select button has a sprite-name fallback. Only non-null sprites are cached, so a missing
        /// icon is searched for again on each call.
        /// </summary>
        private Sprite GamepadIcon(string path)
        {
            string field = ControllerBindingRules.IconField(path);
            if (field == null) return null;
            if (padIcons.TryGetValue(field, out var cached) && cached != null) return cached;
            var type = AccessTools.TypeByName("Tableflip.GamepadIcons");
            if (gamepadIconSet == null && type != null)
            {
                gamepadIconSet = Resources.FindObjectsOfTypeAll(type).FirstOrDefault(set =>
                    (AccessTools.Field(type, "buttonSouth")?.GetValue(set) as Sprite)?.name == "Icon-Xbox_A");
            }
            var sprite = gamepadIconSet != null ? AccessTools.Field(type, field)?.GetValue(gamepadIconSet) as Sprite : null;
            if (sprite == null && field == "selectButton")
                // Steam Input replaces both Menu and Quick Menu with Steam's Select button.
                sprite = Resources.FindObjectsOfTypeAll<Sprite>().FirstOrDefault(item => item != null && item.name == "SteamDeck_Select");
            if (sprite != null) padIcons[field] = sprite;
            return sprite;
        }
        /// <summary>
        /// The label is empty when an icon exists, a dash for a missing slot, "+" for an unbound
        /// slot, and the policy's controller label otherwise. The icon is drawn as a child image.
        /// </summary>
        private void FillGamepadCell(Button button, BindingSlot slot)
        {
            var label = button.GetComponentInChildren<TextMeshProUGUI>();
            var icon = slot == null ? null : GamepadIcon(slot.Path);
            label.text = icon != null ? "" : slot == null ? "—" : string.IsNullOrEmpty(slot.Path) ? "+" :
                EditorInputPolicy.ControllerLabel(slot.Path);
            if (icon == null) return;
            // A zero-size box anchored at the centre, then given a fixed 38×38 size, keeps the
            // glyph square whatever the cell width.
            var rect = Box(button.transform, "Input glyph", .5f, .5f, .5f, .5f);
            rect.sizeDelta = new Vector2(38, 38); rect.anchoredPosition = Vector2.zero;
            var image = rect.gameObject.AddComponent<Image>();
            image.sprite = icon; image.preserveAspect = true; image.raycastTarget = false;
        }
        /// <summary>
        /// Both overloads feed the shared checkbox builder: editor options through OptionValue and
        /// SetEditorOption, provider toggles through the entry's own value and setter.
        /// </summary>
        private Toggle ControllerCheckbox(Transform parent, EditorOption option, bool idle = true) =>
            ControllerCheckbox(parent, () => OptionValue(option), value => SetEditorOption(option, value), option.ToString() + " checkbox", idle);
        private Toggle ProviderCheckbox(Transform parent, RebindToggle entry, bool idle = true) =>
            ControllerCheckbox(parent, () => entry.Value, value => entry.SetValue(value), entry.Id + " checkbox", idle);
        /// <summary>
        /// Builds a 34 px bordered checkbox at 75 % of the row width, using the game's checkmark
        /// sprite found by name. The initial state is set without notification, so building never
        /// calls the setter; user changes go through set.
        /// </summary>
        private Toggle ControllerCheckbox(Transform parent, Func<bool> get, Action<bool> set, string name, bool idle)
        {
            var box = Box(parent, name, .75f, .5f, .75f, .5f, new Color(.13f,.10f,.075f)); box.sizeDelta = new Vector2(34,34);
            var border = box.gameObject.AddComponent<Outline>(); border.effectColor = Gold; border.effectDistance = new Vector2(1,-1);
            var image = Box(box, "Native checkmark", .1f,.1f,.9f,.9f).gameObject.AddComponent<Image>();
            // The game's own options checkmark sprite.
            image.sprite = Resources.FindObjectsOfTypeAll<Sprite>().FirstOrDefault(sprite => sprite != null && sprite.name == "Icon_Checkmark-Options");
            image.preserveAspect = true; image.raycastTarget = false;
            var toggle = box.gameObject.AddComponent<Toggle>(); toggle.targetGraphic = box.GetComponent<Image>(); toggle.graphic = image;
            toggle.SetIsOnWithoutNotify(get()); toggle.interactable = idle;
            toggle.onValueChanged.AddListener(value => set(value)); return toggle;
        }
        /// <summary>
        /// The slider covers the entry's Min to Max range with continuous values. After each
        /// change, the label shows entry.Text read back after SetValue, so it follows the entry's
        /// own formatting and any adjustment it makes.
        /// </summary>
        private Slider SliderCell(Transform row, RebindSlider entry, bool idle)
        {
            var area = Box(row, "Slider", .44f, .30f, .85f, .70f, new Color(.16f,.125f,.09f));
            var fill = Box(area, "Fill", 0, .3f, 1, .7f, Gold); var handle = Box(area, "Handle", 0, .05f, .04f, .95f, new Color(.96f,.80f,.50f));
            var slider = area.gameObject.AddComponent<Slider>(); slider.fillRect = fill; slider.handleRect = handle;
            slider.targetGraphic = handle.GetComponent<Image>(); slider.direction = Slider.Direction.LeftToRight;
            slider.minValue = entry.Min; slider.maxValue = entry.Max; slider.wholeNumbers = false; slider.SetValueWithoutNotify(entry.Value);
            var label = Caption(row, entry.Text, .87f, 0, 1, 1, 16); label.alignment = TextAlignmentOptions.MidlineRight;
            slider.onValueChanged.AddListener(value => { entry.SetValue(value); label.text = entry.Text; });
            slider.interactable = idle; return slider;
        }
        /// <summary>
        /// Picks one of three hint sets: capturing, pending conflict, or idle. Each hint takes an
        /// equal fraction of the width, so with six hints cell i spans i/6 to (i+1)/6. The idle
        /// Tabs hint, at index 4, shows both shoulder glyphs.
        /// </summary>
        private void ControllerHints(Transform parent)
        {
            bool capturing = operation != null || captureAt > 0;
            var glyphs = capturing ? new[] { "buttonEast" }
                : candidate != null ? new[] { "dpad", "buttonSouth", "buttonEast" }
                : new[] { "buttonSouth", "buttonWest", "buttonNorth", "rightStick", "leftShoulder", "buttonEast" };
            var labels = capturing ? new[] { "Hold to cancel" }
                : candidate != null ? new[] { "Choose", "Confirm", "Cancel" }
                : new[] { "Assign", "Clear", "Reset", "Scroll", "Tabs", "Close" };
            for (int i = 0; i < glyphs.Length; i++)
            {
                var item = Box(parent, "Hint", i / (float)glyphs.Length, 0, (i + 1) / (float)glyphs.Length, 1);
                var image = Box(item, "Glyph", 0, .05f, .23f, .95f).gameObject.AddComponent<Image>();
                // The image is disabled when no icon is found, leaving only the text label.
                image.sprite = GamepadIcon("<Gamepad>/" + glyphs[i]); image.preserveAspect = true; image.raycastTarget = false; image.enabled = image.sprite != null;
                if (glyphs.Length == 6 && i == 4)
                {
                    image.rectTransform.anchorMax = new Vector2(.17f,.95f);
                    var shoulder = Box(item, "Next tab glyph", .18f,.05f,.35f,.95f).gameObject.AddComponent<Image>();
                    shoulder.sprite = GamepadIcon("<Gamepad>/rightShoulder"); shoulder.preserveAspect = true; shoulder.raycastTarget = false;
                    Caption(item, labels[i], .38f,0,.99f,1,14);
                }
                else Caption(item, labels[i], .26f, 0, .99f, 1, 14);
            }
        }
        /// <summary>
        /// Adds any missing planned bindings so that a visible row has both a main and a secondary
        /// path. Only game actions on the native controller list and owned mod actions are
        /// considered. When a plan exists, the set of enabled actions is disabled, the bindings are
        /// added, and the same set is re-enabled in finally.
        /// </summary>
        private void EnsureSecondaryBindings(RegisteredAction entry)
        {
            if (entry.Owner != "game" && !entry.Owned) return;
            // A visible row needs both a main and a secondary path; add the missing
            // defaults planned for this action.
            if (entry.Owner == "game" &&
                !EditorInputPolicy.NativeControllerAction(entry.Action.actionMap?.name, entry.Action.name)) return;
            // A snapshot of the current bindings in the planner's definition form.
            var existing = entry.Action.bindings.Select(b => new BindingDefinition
            {
                Id = b.id.ToString("D"), Name = b.name, Path = b.path, Groups = b.groups,
                Processors = b.processors, Interactions = b.interactions,
                Composite = b.isComposite, Part = b.isPartOfComposite
            }).ToArray();
            // Keyboard defaults are skipped for game actions that VanillaBindingPolicy does not
            // allow; controller defaults are always planned.
            var keyboardDefaults = entry.Owner == "game" && !VanillaBindingPolicy.Allows(entry.Action.actionMap?.name, entry.Action.name)
                ? Array.Empty<BindingDefinition>() : SecondaryBindingPlanner.Plan(existing);
            var plan = keyboardDefaults.Concat(SecondaryBindingPlanner.PlanController(existing, entry.Id,
                entry.Owner == "game"
                    ? ControllerBindingRules.NativeButtonAction(entry.Action.actionMap?.name, entry.Action.name)
                    : entry.Action.type == InputActionType.Button)).ToArray();
            if (plan.Length == 0) return;
            var action = entry.Action; var map = action.actionMap; bool wasEnabled = action.enabled;
            // The set to disable is every enabled action in the owning asset, else the enabled
            // actions of the map, else just this action when it was enabled.
            var actions = map?.asset != null ? map.asset.actionMaps.SelectMany(m => m.actions).Where(a => a.enabled).ToArray()
                : map != null ? map.actions.Where(a => a.enabled).ToArray()
                : wasEnabled ? new[] { action } : Array.Empty<InputAction>();
            // The previous changing value is restored afterwards, so ActionChanged ignores the
            // notifications caused by the additions.
            bool wasChanging = changing; changing = true;
            try
            {
                // Composite parts cannot be retrofitted into a live action; rebuild the
                // complete action set before adding the missing default binding.
                foreach (var item in actions) item.Disable();
                foreach (var binding in plan)
                {
                    // Guid.Parse throws on a malformed planned id. The finally block still
                    // re-enables the actions, and the exception leaves the method.
                    var input = new InputBinding
                    {
                        path = binding.Path,
                        name = binding.Name,
                        groups = binding.Groups,
                        processors = binding.Processors,
                        interactions = binding.Interactions,
                        id = Guid.Parse(binding.Id),
                        isComposite = binding.Composite,
                        isPartOfComposite = binding.Part
                    };
                    action.AddBinding(input);
                }
            }
            finally { foreach (var item in actions) item.Enable(); changing = wasChanging; }
        }
        /// <summary>
        /// Option rows have no inputs and are owned by "game", so they get no owner prefix in
        /// section names.
        /// </summary>
        private static BindingRow OptionRow(string label, EditorOption option, string category) =>
            new BindingRow { Label = label, Option = option, Category = category, Owner = "game", Inputs = Array.Empty<BindingSlot>() };
        /// <summary>
        /// Provider toggles and sliders marked Removed are left out of both rows and signatures.
        /// </summary>
        private RebindToggle[] ProviderToggles() => RebindApi.Providers.SelectMany(p => p.Toggles).Where(t => !t.Removed).ToArray();
        /// <summary>
        /// The search matches label, category and owner name, ignoring case; a blank search keeps
        /// every entry.
        /// </summary>
        private BindingRow[] ProviderToggleRows() =>
            ProviderToggles().Where(t => string.IsNullOrWhiteSpace(search) || (t.Label + " " + t.Category + " " + t.OwnerName).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)
                .Select(t => new BindingRow { Label = t.Label, Category = t.Category, Owner = t.Owner, OwnerName = t.OwnerName, ProviderToggle = t, Inputs = Array.Empty<BindingSlot>() }).ToArray();
        private RebindSlider[] ProviderSliders() => RebindApi.Providers.SelectMany(p => p.Sliders).Where(s => !s.Removed).ToArray();
        private BindingRow[] ProviderSliderRows() =>
            ProviderSliders().Where(s => string.IsNullOrWhiteSpace(search) || (s.Label + " " + s.Category + " " + s.OwnerName).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)
                .Select(s => new BindingRow { Label = s.Label, Category = s.Category, Owner = s.Owner, OwnerName = s.OwnerName, ProviderSlider = s, Inputs = Array.Empty<BindingSlot>() }).ToArray();
        /// <summary>
        /// The keyboard surface starts with the wheel zoom option, and the controller surface with
        /// the stick swap and two invert options. Provider toggles, provider sliders and binding
        /// rows follow. Option rows are never filtered by search.
        /// </summary>
        private BindingRow[] VisibleRows()
        {
            if (!controllerMode)
                return new[] { OptionRow("Use scroll wheel for zoom", EditorOption.WheelZoom, "Camera options") }
                    .Concat(ProviderToggleRows()).Concat(ProviderSliderRows()).Concat(BindingRows()).ToArray();
            return new[] { OptionRow("Swap sticks", EditorOption.SwapSticks, "Controller options"),
                    OptionRow("Invert camera left/right", EditorOption.InvertCameraX, "Controller options"),
                    OptionRow("Invert camera up/down", EditorOption.InvertCameraY, "Controller options") }
                .Concat(ProviderToggleRows()).Concat(ProviderSliderRows()).Concat(BindingRows()).ToArray();
        }
        /// <summary>
        /// Controller mode uses editable controller slots, sorted with game entries first, then by
        /// owner name, category and label; keyboard mode uses VisibleSlots. Slots are grouped by
        /// owner, action id and label, and the first two in each group become primary and
        /// secondary, so a third binding for the same label is not shown.
        /// </summary>
        private BindingRow[] BindingRows()
        {
            var source = controllerMode
                ? ControllerSlots().OrderBy(s => s.Entry.Owner == "game" ? 0 : 1).ThenBy(s => s.Entry.OwnerName)
                    .ThenBy(s => s.Category).ThenBy(s => s.Label).ToArray()
                : VisibleSlots();
            return source
                .GroupBy(slot => slot.Entry.Owner + "|" + slot.Entry.Id + "|" + slot.Label)
                .Select(group => new BindingRow
                {
                    Label = group.First().Label,
                    Category = group.First().Category,
                    Owner = group.First().Entry.Owner,
                    OwnerName = group.First().Entry.OwnerName,
                    Inputs = group.Take(2).ToArray()
                })
                .ToArray();
        }
        /// <summary>
        /// Looked up by name each time, like ControllerSurface.
        /// </summary>
        private Transform KeyboardSurface => nativeRoot.transform.Find("MouseKeyboardSurface");
        /// <summary>
        /// Anchors are fractions of the parent and the offsets are zero, so the box spans exactly
        /// that fraction. An Image is added only when a colour is given, and callers fetch the
        /// Image only in that case.
        /// </summary>
        private RectTransform Box(Transform parent, string name, float left, float bottom, float right, float top, Color? color = null)
        {
            var go = new GameObject(name, typeof(RectTransform)); go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = new Vector2(left, bottom); rect.anchorMax = new Vector2(right, top);
            rect.offsetMin = Vector2.zero; rect.offsetMax = Vector2.zero;
            if (color.HasValue) go.AddComponent<Image>().color = color.Value;
            return rect;
        }
        /// <summary>
        /// Copies the native font and material when FindNativeTheme found them. Rich text is off,
        /// so binding strings containing angle brackets display literally.
        /// </summary>
        private TextMeshProUGUI Caption(Transform parent, string value, float left, float bottom, float right, float top, int size = 17)
        {
            var text = Box(parent, "Label", left, bottom, right, top).gameObject.AddComponent<TextMeshProUGUI>();
            if (nativeFont != null) { text.font = nativeFont.font; text.fontSharedMaterial = nativeFont.fontSharedMaterial; }
            text.fontSize = size; text.color = Gold; text.text = value;
            text.alignment = TextAlignmentOptions.MidlineLeft; text.raycastTarget = false; text.richText = false;
            text.textWrappingMode = TextWrappingModes.Normal;
            text.overflowMode = TextOverflowModes.Ellipsis;
            return text;
        }
        /// <summary>
        /// The label text is also the GameObject name. StyleNativeButton may replace the colour
        /// block set just before it.
        /// </summary>
        private Button Control(Transform parent, string value, float left, float bottom, float right, float top, Action clicked, bool ornate = false)
        {
            var rect = Box(parent, value, left, bottom, right, top, new Color(.25f, .19f, .12f));
            var button = rect.gameObject.AddComponent<Button>(); button.targetGraphic = rect.GetComponent<Image>();
            var colors = button.colors; colors.highlightedColor = new Color(1, .78f, .42f); colors.pressedColor = new Color(.8f,.47f,.16f); button.colors = colors;
            StyleNativeButton(button, ornate);
            var label = Caption(rect, value, .03f, 0, .97f, 1); label.alignment = TextAlignmentOptions.Center;
            button.onClick.AddListener(() => clicked());
            return button;
        }
        /// <summary>
        /// FindNativeTheme runs first, so every Caption and Control built here picks up the native
        /// font and button style. The root is fitted inside the native frame, then the keyboard
        /// surface (search, headers, list, status, footer) and the controller surface are built as
        /// siblings, and only the surface for the current mode is active.
        /// </summary>
        private GameObject BuildNativeEditor(Transform parent)
        {
            FindNativeTheme();
            var root = Box(parent, "FATE Rebind Editor", .10f, .14f, .90f, .855f, Panel);
            FitInsideNativeFrame(parent, root);
            var editor = Box(root, "MouseKeyboardSurface", 0, 0, 1, 1);
            Caption(editor, "FATE REBIND", .02f, .92f, .78f, .99f, 22);
            var searchBox = Box(editor, "Search", .02f, .85f, .98f, .91f, new Color(.19f,.15f,.11f));
            var input = searchBox.gameObject.AddComponent<TMP_InputField>();
            var searchText = Caption(searchBox, "", .02f, 0, .98f, 1, 17);
            input.textComponent = searchText; input.textViewport = searchBox; input.lineType = TMP_InputField.LineType.SingleLine;
            var placeholder = Caption(searchBox, "Search actions…", .02f, 0, .98f, 1, 17);
            placeholder.color = new Color(.55f,.5f,.4f); input.placeholder = placeholder;
            // A newly built editor starts unfiltered, since its search field is empty.
            search = "";
            // Each keystroke updates the filter and forces a full rebuild of the list.
            input.onValueChanged.AddListener(value => { search = value; RefreshNativeEditor(true); });
            Caption(editor, "Action", .03f, .79f, .47f, .84f, 16);
            // These anchors (.34 to .54 and .60 to .80) sit over the binding cells built at .33 to
            // .59 and .60 to .86.
            Caption(editor, "Primary", .54f - 0.20f, .79f, .74f - 0.20f, .84f, 16);
            Caption(editor, "Secondary", .80f - 0.20f, .79f, 1.00f - 0.20f, .84f, 16);
            CreateScrollList(editor, "Actions", .02f, .21f, .98f, .79f);
            Caption(editor, "", .02f, .075f, .98f, .19f, 16).name = "Status";
            // Empty footer; its buttons are rebuilt on each refresh.
            Box(editor, "Footer", .02f, .01f, .98f, .07f);
            BuildControllerSurface(root);
            editor.gameObject.SetActive(!controllerMode); root.Find("ControllerSurface").gameObject.SetActive(controllerMode);
            return root.gameObject;
        }
        /// <summary>
        /// Builds a vertical scroll list. The viewport takes 96.5 % of the width and is clipped by
        /// a RectMask2D; the content is anchored to the top with a top pivot, so rows are laid
        /// downward from offset 0; a scrollbar fills the right 3 %. Scrolling is clamped, without
        /// inertia, at sensitivity 60. The content rectangle is returned.
        /// </summary>
        private RectTransform CreateScrollList(Transform parent, string name, float left, float bottom, float right, float top)
        {
            var root = Box(parent, name, left, bottom, right, top);
            var viewport = Box(root, "Viewport", 0, 0, .965f, 1f, new Color(.07f, .055f, .04f, .98f));
            viewport.gameObject.AddComponent<RectMask2D>();
            var content = Box(viewport, "Rows", 0, 1f, 1, 1);
            content.pivot = new Vector2(.5f, 1f);
            var scrollbarRect = Box(root, "Scrollbar", .97f, 0, 1, 1, new Color(.10f, .08f, .055f));
            var handle = Box(scrollbarRect, "Handle", 0, 0, 1, 1, Gold);
            var bar = scrollbarRect.gameObject.AddComponent<Scrollbar>(); bar.handleRect = handle; bar.targetGraphic = handle.GetComponent<Image>(); bar.direction = Scrollbar.Direction.BottomToTop;
            var scroll = root.gameObject.AddComponent<RebindScrollRect>();
            scroll.viewport = viewport; scroll.content = content; scroll.horizontal = false; scroll.vertical = true;
            scroll.scrollSensitivity = 60; scroll.inertia = false; scroll.movementType = ScrollRect.MovementType.Clamped; scroll.verticalScrollbar = bar;
            return content;
        }
        /// <summary>
        /// Creates a full-width row placed a number of pixels below the top of its parent. For
        /// example, offset 108 and height 52 span 108 to 160 px down.
        /// </summary>
        private RectTransform PixelRow(Transform parent, string name, float offset, float height)
        {
            var row = Box(parent, name, 0, 1, 1, 1); row.pivot = new Vector2(.5f, 1f);
            row.anchoredPosition = new Vector2(0, -offset); row.sizeDelta = new Vector2(0, height);
            return row;
        }
        private void ClearChildren(Transform parent)
        {
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                var child = parent.GetChild(i).gameObject;
                // Destroy is delayed; hide removed rows immediately.
                child.SetActive(false); UnityEngine.Object.Destroy(child);
            }
        }
        /// <summary>
        /// The label is "Not provided" for a missing slot, "Unbound" for an empty path or a native
        /// wheel zoom binding, and otherwise the action's display string for that binding index,
        /// falling back to the raw path. The main button queues a capture, and the narrow "x"
        /// button stores an empty path.
        /// </summary>
        private void BindingCell(Transform row, BindingSlot slot, float left, float right, bool idle)
        {
            // An existing native wheel binding shows as unbound and cannot be cleared.
            bool nativeWheel = slot != null && NativeZoom(slot.Action) &&
                ZoomInputPolicy.WheelPath(slot.Path);
            string label = slot == null ? "Not provided"
                : string.IsNullOrEmpty(slot.Path) || nativeWheel ? "Unbound"
                : slot.Action.GetBindingDisplayString(slot.Index);
            if (string.IsNullOrEmpty(label)) label = slot?.Path ?? "Unbound";
            var button = Control(row, label, left, .08f, right - .05f, .92f, () => { if (slot != null) QueueCapture(slot); }, true);
            button.interactable = idle && slot != null;
            var reset = Control(row, "x", right - .045f, .08f, right, .92f, () => { if (slot != null) Change(slot, ""); });
            reset.interactable = idle && slot != null && !nativeWheel && !string.IsNullOrEmpty(slot.Path);
        }
        /// <summary>
        /// Called every Tick. It returns early unless a rebuild is forced or the keyboard signature
        /// changed; the signature covers search, the wheel option, status, capture and candidate
        /// keys, provider values and every slot path. Controller mode delegates to
        /// RefreshControllerEditor. Headings take 46 px in a 56 px step, with 22 px before every
        /// heading but the first, and rows take 52 px in 60.
        /// </summary>
        private void RefreshNativeEditor(bool force = false)
        {
            if (!open || nativeRoot == null) return;
            ApplyInputSurface();
            if (controllerMode) { RefreshControllerEditor(force); return; }
            var sig = search + "|" + wheelZoomEnabled + "|" + status + "|" + captureSlot?.Key + "|" + candidate?.Key + "|" + string.Join(";", ProviderToggles().Select(t => t.Id + ":" + t.Value)) + "|" + string.Join(";", ProviderSliders().Select(s => s.Id + ":" + s.Value)) + "|" + string.Join(";", slots.Select(s => s.Key + ":" + s.Path));
            if (!force && sig == nativeSignature) return;
            nativeSignature = sig;
            KeyboardSurface.Find("Status").GetComponent<TextMeshProUGUI>().text = status;
            // While a capture is pending, running or awaiting a conflict choice, every control is
            // built non-interactive, so a second capture or change cannot start.
            bool idle = operation == null && captureAt == 0 && candidate == null;
            var rows = (RectTransform)KeyboardSurface.Find("Actions/Viewport/Rows"); ClearChildren(rows);
            var entries = VisibleRows();
            float y = 0; string currentCategory = null;
            foreach (var entry in entries)
            {
                // Rows not owned by "game", including provider toggle and slider rows, get their
                // owner name as a section prefix.
                string section = (entry.Owner != "game" ? entry.OwnerName + " / " : "") + entry.Category;
                if (section != currentCategory)
                {
                    if (currentCategory != null) y += 22;
                    var heading = PixelRow(rows, "Category heading", y, 46);
                    var headingBackground = heading.gameObject.AddComponent<Image>(); headingBackground.color = new Color(.25f,.18f,.10f,.75f); headingBackground.raycastTarget = false;
                    Caption(heading, section, .015f, .08f, 1, 1, 26).fontStyle = FontStyles.Bold;
                    Box(heading, "Category divider", .015f, 0, .985f, .025f, new Color(.68f,.49f,.24f,.7f)).GetComponent<Image>().raycastTarget = false;
                    y += 56; currentCategory = section;
                }
                var row = PixelRow(rows, "Binding pair", y, 52); y += 60;
                var action = Caption(row, entry.Label, .035f, 0, .32f, 1, 17); action.color = new Color(.91f,.87f,.79f);
                if (entry.ProviderSlider != null)
                {
                    action.rectTransform.anchorMax = new Vector2(.42f,1);
                    SliderCell(row, entry.ProviderSlider, idle);
                }
                else if (entry.HasToggle)
                {
                    action.rectTransform.anchorMax = new Vector2(.65f,1);
                    if (entry.IsProviderToggle) ProviderCheckbox(row, entry.ProviderToggle, idle);
                    else ControllerCheckbox(row, entry.Option, idle);
                }
                else
                {
                    BindingCell(row, entry.Inputs.ElementAtOrDefault(0), .33f, .59f, idle);
                    BindingCell(row, entry.Inputs.ElementAtOrDefault(1), .60f, .86f, idle);
                    var reset = Control(row, "Reset", .88f, .08f, 1, .92f, () => { foreach (var input in entry.Inputs) Change(input, null, true); });
                    reset.interactable = idle;
                }
            }
            rows.sizeDelta = new Vector2(0, Mathf.Max(60, y));
            // Shown when search and state leave no rows at all.
            if (entries.Length == 0) Caption(rows, "No matching bindings. Load a character for gameplay actions.", 0, 0, 1, 1, 17);
            var footer = KeyboardSurface.Find("Footer"); ClearChildren(footer);
            // The footer is rebuilt on each refresh. A pending conflict offers Keep both, Swap and
            // Cancel; a capture alone offers Cancel rebinding.
            if (candidate != null)
            {
                Control(footer, "Keep both", 0, 0, .25f, 1, () => { Change(candidate, candidatePath); candidate = null; RefreshNativeEditor(true); });
                var conflicts = Conflicts(candidate, candidatePath);
                // Swapping only a single binding is unambiguous.
                var swap = Control(footer, "Swap bindings", .26f, 0, .51f, 1, () => { var current = Conflicts(candidate, candidatePath); if (current.Length == 1) SwapBindings(candidate, current[0], candidatePath, candidate.Path); candidate = null; RefreshNativeEditor(true); });
                // The keyboard footer also requires the conflicting slot to be in the candidate's
                // group.
                swap.interactable = conflicts.Length == 1 && conflicts[0].Group == candidate.Group && !conflicts[0].ReadOnly;
                Control(footer, "Cancel", .52f, 0, .77f, 1, () => { CancelCapture(); status = "Previous binding kept."; RefreshNativeEditor(true); });
            }
            else if (captureSlot != null)
                Control(footer, "Cancel rebinding", 0, 0, .40f, 1, () => { CancelCapture(); status = "Previous binding kept."; RefreshNativeEditor(true); });
        }
        /// <summary>
        /// True when the transform or any ancestor has the editor root's name, so theme and
        /// decoration searches skip the editor's own objects.
        /// </summary>
        internal static bool IsInsideEditor(Transform t)
        {
            while (t != null)
            {
                if (t.name == "FATE Rebind Editor") return true;
                t = t.parent;
            }
            return false;
        }
        /// <summary>
        /// Only Images with a sprite qualify, and only when they are outside the editor, not part
        /// of a Selectable, and under a parent with a positive size. A qualifying image counts as
        /// decoration if its object or sprite name contains a frame-like word, or if it covers at
        /// least 75 % of the pane width and 60 % of its height.
        /// </summary>
        private static bool IsNativeWindowDecoration(Graphic graphic, Transform parent)
        {
            if (!(graphic is Image image) || image.sprite == null || IsInsideEditor(image.transform) ||
                image.GetComponentInParent<Selectable>() != null) return false;
            if (!(parent is RectTransform pane) || pane.rect.width <= 0 || pane.rect.height <= 0) return false;
            // A decorative frame is large or has a themed/framed sprite name. Filled graphics,
            // button backing and text are deliberately left hidden with the inactive native page.
            string combined = (image.name + " " + image.sprite.name).ToLowerInvariant();
            bool named = combined.Contains("frame") || combined.Contains("border") || combined.Contains("corner") ||
                combined.Contains("ornament") || combined.Contains("divider");
            bool large = image.rectTransform.rect.width >= pane.rect.width * .75f &&
                image.rectTransform.rect.height >= pane.rect.height * .60f;
            return named || large;
        }
        /// <summary>
        /// Picks the largest decoration covering at least 60 % of the width and 50 % of the height,
        /// converts its world corners into the parent's local space, and sets the editor's anchors
        /// to those fractions with an 18 px inset. For example, a parent spanning x from -500 to
        /// 500 with a frame starting at -400 gives an anchor of 0.1. With no frame found, the
        /// anchors from BuildNativeEditor stay.
        /// </summary>
        private void FitInsideNativeFrame(Transform parent, RectTransform editor)
        {
            // The native page lacks one consistently-named content area, but its
            // largest framed graphic is the shared pane border. Fit to that frame.
            if (!(parent is RectTransform bounds) || bounds.rect.width <= 0 || bounds.rect.height <= 0) return;
            var frame = parent.GetComponentsInChildren<Image>(true)
                .Where(image => IsNativeWindowDecoration(image, parent) && image.rectTransform.rect.width >= bounds.rect.width * .60f && image.rectTransform.rect.height >= bounds.rect.height * .50f)
                .OrderByDescending(image => image.rectTransform.rect.width * image.rectTransform.rect.height).FirstOrDefault();
            if (frame == null) return;
            var corners = new Vector3[4]; frame.rectTransform.GetWorldCorners(corners);
            var low = bounds.InverseTransformPoint(corners[0]); var high = bounds.InverseTransformPoint(corners[2]);
            var rect = bounds.rect; editor.anchorMin = new Vector2((low.x - rect.xMin) / rect.width, (low.y - rect.yMin) / rect.height);
            editor.anchorMax = new Vector2((high.x - rect.xMin) / rect.width, (high.y - rect.yMin) / rect.height);
            editor.offsetMin = new Vector2(18, 18); editor.offsetMax = new Vector2(-18, -18);
        }
        /// <summary>
        /// The font comes from the first loaded TMP text outside the editor. The ornate button is
        /// the pause screen's resume button and the plain button the quest entry's cancel button,
        /// each only when it has a sprite. If no plain button is found, it falls back to any
        /// outside button with a sprite that has the fewest child images.
        /// </summary>
        private void FindNativeTheme()
        {
            nativeFont = Resources.FindObjectsOfTypeAll<TextMeshProUGUI>().FirstOrDefault(t => t != null && t.font != null && !IsInsideEditor(t.transform));
            var pauseType = AccessTools.TypeByName("Tableflip.PauseUI");
            nativeFancyButton = pauseType == null ? null : Resources.FindObjectsOfTypeAll(pauseType).OfType<Component>()
                .Select(pause => AccessTools.Field(pauseType, "resumeButton")?.GetValue(pause) as Button)
                .FirstOrDefault(button => button != null && (button.targetGraphic as Image)?.sprite != null);
            var entryType = AccessTools.TypeByName("Tableflip.QuestEntryUI");
            nativeButton = entryType == null ? null : Resources.FindObjectsOfTypeAll(entryType).OfType<Component>()
                .Select(entry => AccessTools.Field(entryType, "cancelButton")?.GetValue(entry) as Button)
                .FirstOrDefault(button => button != null && (button.targetGraphic as Image)?.sprite != null);
            if (nativeButton == null)
                nativeButton = Resources.FindObjectsOfTypeAll<Button>().Where(b => b != null && !IsInsideEditor(b.transform) && (b.targetGraphic as Image)?.sprite != null)
                    .OrderBy(b => b.GetComponentsInChildren<Image>(true).Length).FirstOrDefault();
        }
        /// <summary>
        /// A dark backing with an outline is always added behind the button as its first child.
        /// When a native source exists, the source's sprite, image type, colour, transition, colour
        /// block and sprite state are copied, then the colours are replaced with fixed tints.
        /// Ornate buttons also receive copies of the source's child decorations.
        /// </summary>
        private void StyleNativeButton(Button target, bool ornate)
        {
            var source = ornate ? nativeFancyButton : nativeButton;
            var backing = Box(target.transform, "Button backing", 0, 0, 1, 1, new Color(.16f,.13f,.10f,.98f));
            backing.SetAsFirstSibling(); backing.GetComponent<Image>().raycastTarget = false;
            var border = backing.gameObject.AddComponent<Outline>(); border.effectColor = new Color(.47f,.37f,.24f,.85f); border.effectDistance = new Vector2(1,-1);
            if (source == null) return;
            var fill = source.targetGraphic as Image; var overlay = (Image)target.targetGraphic;
            overlay.sprite = fill.sprite; overlay.type = fill.type; overlay.color = fill.color;
            overlay.fillCenter = fill.fillCenter; overlay.pixelsPerUnitMultiplier = fill.pixelsPerUnitMultiplier;
            target.transition = source.transition; target.colors = source.colors; target.spriteState = source.spriteState;
            var colors = target.colors; colors.normalColor = new Color(1,1,1,1); colors.highlightedColor = new Color(1,.86f,.62f,1); colors.pressedColor = new Color(.8f,.59f,.32f,1); target.colors = colors;
            if (!ornate) return;
            foreach (Transform child in source.transform) CopyButtonDecoration(child, target.transform, fill);
        }
        /// <summary>
        /// Recursively copies a source child's decoration. Text, selectables, state-named children
        /// (select, highlight, pressed, arrow) and image-less leaves are skipped. The copy keeps
        /// its placement relative to its parent, copies the Image unless it is the excluded main
        /// fill, and mirrors the source's active state.
        /// </summary>
        private void CopyButtonDecoration(Transform source, Transform parent, Image excluded)
        {
            if (!(source is RectTransform rect) || source.GetComponent<TMP_Text>() != null || source.GetComponent<Selectable>() != null) return;
            string name = source.name.ToLowerInvariant(); if (name.Contains("select") || name.Contains("highlight") || name.Contains("pressed") || name.Contains("arrow")) return;
            var image = source.GetComponent<Image>(); if (image == null && source.childCount == 0) return;
            var copy = Box(parent, "Native ornament", 0, 0, 1, 1);
            if (rect.parent is RectTransform pane && pane.rect.width > 0 && pane.rect.height > 0)
            {
                // Preserve the source's placement relative to its own parent.
                var corners = new Vector3[4]; rect.GetWorldCorners(corners);
                var low = pane.InverseTransformPoint(corners[0]); var high = pane.InverseTransformPoint(corners[2]);
                var bounds = pane.rect;
                copy.anchorMin = new Vector2((low.x - bounds.xMin) / bounds.width, (low.y - bounds.yMin) / bounds.height);
                copy.anchorMax = new Vector2((high.x - bounds.xMin) / bounds.width, (high.y - bounds.yMin) / bounds.height);
            }
            if (image != null && image != excluded) { var decoration = copy.gameObject.AddComponent<Image>(); decoration.sprite = image.sprite; decoration.type = image.type; decoration.color = image.color; decoration.fillCenter = image.fillCenter; decoration.pixelsPerUnitMultiplier = image.pixelsPerUnitMultiplier; decoration.raycastTarget = false; }
            copy.gameObject.SetActive(source.gameObject.activeSelf);
            foreach (Transform child in source) CopyButtonDecoration(child, copy, excluded);
        }
        /// <summary>
        /// Adds a gold bar at the left edge and bolds the label when selected; it does nothing
        /// otherwise.
        /// </summary>
        private void MarkSelected(Button button, bool selected)
        {
            if (!selected) return;
            var indicator = Box(button.transform, "Selected filter", 0, .15f, .018f, .85f, Gold);
            indicator.GetComponent<Image>().raycastTarget = false;
            var label = button.GetComponentInChildren<TextMeshProUGUI>();
            if (label != null) label.fontStyle = FontStyles.Bold;
        }
        /// <summary>
        /// Any running capture is cancelled first. The start is delayed by 0.25 s, and Tick calls
        /// StartCapture when that time passes, so the click or press that chose the slot is not
        /// captured itself.
        /// </summary>
        private void QueueCapture(BindingSlot slot) { CancelCapture(); captureSlot = slot; captureAt = Time.unscaledTime + .25f; status = "Release the mouse, then press a key or control. Escape cancels."; }
        /// <summary>
        /// Starts an interactive rebinding for captureSlot. The action is disabled for the capture
        /// and recorded in suspended if it was enabled, so it can be restored afterwards. Escape
        /// cancels, pointer position and delta are excluded, and the timeout is 15 s.
        /// OnApplyBinding stores the result as a candidate instead of applying it; OnComplete then
        /// checks it against the slot's group and its conflicts.
        /// </summary>
        private void StartCapture()
        {
            var slot = captureSlot; if (slot == null || !open) return;
            try
            {
                if (slot.Action.enabled) suspended.Add(slot.Action); slot.Action.Disable();
                var operation = slot.Action.PerformInteractiveRebinding(slot.Index)
                    .WithCancelingThrough("<Keyboard>/escape")
                    .WithControlsExcluding("<Mouse>/position")
                    .WithControlsExcluding("<Mouse>/delta")
                    .WithControlsExcluding("<Pointer>/position")
                    .WithControlsExcluding("<Pointer>/delta")
                    .WithTimeout(15).OnMatchWaitForAnother(.1f)
                    .OnApplyBinding((op, path) => { candidate = slot; candidatePath = path; })
                    .OnComplete(op =>
                    {
                        this.operation = null; captureSlot = null; op.Dispose(); RestoreCaptureAction(slot.Action);
                        // A controller slot accepts only controller buttons, and a keyboard slot
                        // only keyboard or mouse paths. Anything else is dropped with a hint and
                        // leaves the binding unchanged.
                        bool allowed = slot.Group == "Controller"
                            ? ControllerBindingRules.ButtonPath(candidatePath)
                            : BindingPresentation.IsMouseKeyboardPath(candidatePath);
                        if (!allowed)
                        {
                            candidate = null;
                            status = slot.Group == "Controller"
                                ? "Choose a controller button. Stick axes are configured with Swap sticks."
                                : "Choose a keyboard key or mouse button.";
                            return;
                        }
                        var taken = Conflicts(candidate, candidatePath);
                        // With no conflict, the path is saved and applied at once; otherwise the
                        // candidate stays pending for the dialog.
                        if (taken.Length == 0) { Change(candidate, candidatePath); candidate = null; return; }
                        // A conflict stays pending until the user keeps both, swaps or cancels.
                        status = "Also used by: " + string.Join(", ", taken.Take(4).Select(s => s.Entry.OwnerName + " / " + s.Label)) + ". Keep both or cancel.";
                    })
                    .OnCancel(op => { this.operation = null; captureSlot = null; op.Dispose(); RestoreCaptureAction(slot.Action); cancelHandledUntil = Time.unscaledTime + .1f; status = "Rebinding cancelled; previous binding kept."; });
                // Keyboard captures for native zoom exclude the wheel, which is governed by the
                // wheel zoom option instead.
                if (NativeZoom(slot.Action) && slot.Group != "Controller")
                    operation.WithControlsExcluding("<Mouse>/scroll").WithControlsExcluding("<Mouse>/scroll/*");
                // Controller captures accept only gamepad button controls, do not suppress the
                // matching events, and wait up to a second for a better match. Keyboard captures
                // exclude gamepads, joysticks, pens, touchscreens and XR controllers.
                if (slot.Group == "Controller")
                    operation.WithExpectedControlType("Button")
                        .WithControlsHavingToMatchPath("<Gamepad>")
                        .WithMatchingEventsBeingSuppressed(false)
                        .OnMatchWaitForAnother(1f);
                else
                    operation.WithControlsExcluding("<Gamepad>")
                        .WithControlsExcluding("<Joystick>")
                        .WithControlsExcluding("<Pen>")
                        .WithControlsExcluding("<Touchscreen>")
                        .WithControlsExcluding("<XRController>");
                this.operation = operation;
                operation.Start();
                status = "Listening: " + slot.Label + (slot.Group == "Controller"
                    ? " — tap a control; hold B to cancel."
                    : " — press a key or mouse control; Escape cancels.");
            }
            catch (Exception ex)
            {
                // If building or starting the operation throws, capture state is cleared and the
                // action is restored before the error is shown.
                operation?.Dispose(); operation = null; captureSlot = null; RestoreCaptureAction(slot.Action);
                status = "Could not start rebind: " + ex.Message; Logger.LogError(ex);
            }
        }
        /// <summary>
        /// Finds other slots bound to the same control as the path: same group kind (editable
        /// controller slots or editable keyboard/mouse slots), not the same key or the same owner
        /// and action id, and in a map that BindingIdentity says overlaps. A null target gives an
        /// empty result.
        /// </summary>
        private BindingSlot[] Conflicts(BindingSlot target, string path)
        {
            if (target == null) return Array.Empty<BindingSlot>();
            return slots.Where(s =>
            {
                if (s.Key == target.Key) return false;
                if (s.Entry.Owner == target.Entry.Owner && s.Entry.Id == target.Entry.Id) return false;
                if ((target.Group == "Controller" ? !IsControllerSlot(s) : !IsEditableMouseKeyboard(s)) ||
                    !BindingIdentity.SameControl(s.Path, path)) return false;
                return BindingIdentity.Overlaps(s.Entry.Owner, s.Map, target.Entry.Owner, target.Map);
            }).ToArray();
        }
        /// <summary>
        /// Re-enables the action only if this plugin suspended it, and only when input is no longer
        /// blocked, or when it is a Menu or UI action while the keyboard surface is shown.
        /// Otherwise it stays suspended until RestoreActions.
        /// </summary>
        private void RestoreCaptureAction(InputAction action)
        {
            if (action != null && (!BlocksInput || (NativeEditorActive && !controllerMode &&
                    (action.actionMap?.name == "Menu" || action.actionMap?.name == "UI"))) && suspended.Remove(action)) action.Enable();
        }
        private void CancelCapture()
        {
            // The action is read before captureSlot is cleared, so the action of the interrupted
            // capture can still be restored.
            var action = captureSlot?.Action; captureAt = 0; captureSlot = null; candidate = null; candidatePath = null;
            // operation is cleared before Cancel, so the plugin no longer refers to the operation
            // being cancelled.
            var active = operation; operation = null; if (active != null) { active.Cancel(); active.Dispose(); }
            RestoreCaptureAction(action);
        }
        /// <summary>
        /// Editable keyboard/mouse slots are outside the Controller group, not read-only, allowed
        /// by VanillaBindingPolicy when they belong to the game, and originally bound to a keyboard
        /// or mouse path.
        /// </summary>
        private bool IsEditableMouseKeyboard(BindingSlot slot) =>
            slot.Group != "Controller" && !slot.ReadOnly &&
            (slot.Entry.Owner != "game" || VanillaBindingPolicy.Allows(slot.Map, slot.Action.name)) &&
            BindingPresentation.IsMouseKeyboardPath(slot.Original);
        private BindingSlot[] MouseKeyboardSlots() => slots.Where(IsEditableMouseKeyboard).ToArray();
        /// <summary>
        /// Search also matches the current binding path. The order is game first, then owner name,
        /// category, label and group, using ordinal comparison for the last three.
        /// </summary>
        private BindingSlot[] VisibleSlots()
        {
            // Native zoom is presented as one configurable preference. Hide both its keyboard
            // and its wheel route while the preference is on; turning it off reveals the
            // existing bindings without losing them. Mod wheel bindings are unaffected.
            return slots.Where(s => IsEditableMouseKeyboard(s) &&
                    !(wheelZoomEnabled && s.Entry.Owner == "game" && NativeZoom(s.Action)) &&
                    (string.IsNullOrWhiteSpace(search) || (s.Label + " " + s.Category + " " + s.Entry.OwnerName + " " + s.Path).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0))
                .OrderBy(s => s.Entry.Owner == "game" ? 0 : 1).ThenBy(s => s.Entry.OwnerName)
                .ThenBy(s => s.Category, StringComparer.Ordinal).ThenBy(s => s.Label, StringComparer.Ordinal)
                .ThenBy(s => s.Group, StringComparer.Ordinal).ToArray();
        }
        /// <summary>
        /// True while the editor is open and for the release delay after it closes.
        /// </summary>
        public static bool BlocksInput => instance != null && (instance.open || Time.unscaledTime < instance.releaseAt);
        /// <summary>
        /// Zeroing nextDiscover makes the next idle Tick run Discover and refresh the tabs.
        /// </summary>
        internal static void RequestRefresh() { if (instance != null) instance.nextDiscover = 0; }
        /// <summary>
        /// Builds the stable store key for one binding. Mod-provided actions hash the binding's
        /// name, path and groups, plus a preceding composite and a duplicate ordinal; other actions
        /// use the binding id, or index and path when the id is empty. Non-owned entries may supply
        /// their own key through BindingKey. Owned entries use semantic names instead, so their
        /// keys survive reordering.
        /// </summary>
        private static string Key(RegisteredAction entry, int index)
        {
            var binding = entry.Action.bindings[index];
            bool modProvided = entry.Owner != "game" && !entry.Owner.StartsWith("auto.", StringComparison.Ordinal);
            string explicitKey = entry.BindingKey?.Invoke(index);
            // A composite part also records its owning composite.
            string route = binding.name + "|" + binding.path + "|" + binding.groups;
            // Walks back to the nearest earlier composite binding and appends its name and path;
            // this happens for any binding that has a composite before it.
            for (int i = index - 1; i >= 0; i--)
                if (entry.Action.bindings[i].isComposite)
                { route += "|" + entry.Action.bindings[i].name + "|" + entry.Action.bindings[i].path; break; }
            // Rows with the same name/path/groups are told apart by their ordinal
            // so one setting cannot replace another setting at a different ordinal.
            int duplicateOrdinal = 0;
            // Counts earlier bindings with the same name, path and groups. Two identical bindings
            // get ordinals 0 and 1 and so keep separate stored settings.
            for (int i = 0; i < index; i++)
            {
                var other = entry.Action.bindings[i];
                if (other.name == binding.name && other.path == binding.path && other.groups == binding.groups)
                    duplicateOrdinal++;
            }
            string auto = modProvided ? BindingIdentity.StableToken(route + "|" + duplicateOrdinal)
                : binding.id != Guid.Empty ? binding.id.ToString("D") : index + ":" + binding.path;
            // Owned entries map the controller primary marker to controller.primary, the
            // controller marker to controller.secondary when the first binding is not a gamepad
            // path, and otherwise index 0 to primary and anything else to secondary.
            string semantic = !entry.Owned ? explicitKey ?? auto
                : binding.name == SecondaryBindingPlanner.ControllerPrimaryMarker ? "controller.primary"
                : binding.name == SecondaryBindingPlanner.ControllerMarker && !EditorInputPolicy.GamepadPath(entry.Action.bindings[0].path)
                    ? "controller.secondary" : index == 0 ? "primary" : "secondary";
            return BindingIdentity.Key(entry.Owner, entry.Id, semantic);
        }
        /// <summary>
        /// Order matters. The store loads before any option is read, the patches are installed
        /// before Discover can apply overrides, and the driver is attached last so Tick only starts
        /// once everything exists. A load failure is reported in the status and start-up continues.
        /// </summary>
        private void Awake()
        {
            instance = this; store = new BindingStore(Path.Combine(Paths.ConfigPath, "PrisaDex.Rebind", "bindings.xml"));
            try { store.Load(); } catch (Exception ex) { status = "Settings could not be loaded; original file preserved. " + ex.Message; Logger.LogError(status); }
            // The stick swap is on only when the stored value is exactly "1".
            swapControllerSticks = store.TryGet(ControllerBindingRules.SwapKey, out string swap) && swap == "1";
            LoadCameraOptions();
            harmony = new Harmony("prisadex.rebind");
            var ticker = AccessTools.Method(AccessTools.TypeByName("Cleverous.Prodigy.Input.InputBroker"), "ManagedTick");
            // While the editor blocks input, the native tick resets its inputs and is skipped.
            if (ticker != null) harmony.Patch(ticker, prefix: new HarmonyMethod(typeof(RebindPlugin), nameof(BeforeBroker)));
            var blocker = AccessTools.PropertyGetter(AccessTools.TypeByName("Tableflip.InputBlocker"), "Blocked");
            if (blocker != null) harmony.Patch(blocker, postfix: new HarmonyMethod(typeof(RebindPlugin), nameof(BlockInput)));
            var player = AccessTools.PropertyGetter(AccessTools.TypeByName("Cleverous.Prodigy.ProdigyPlayer"), "IsInputBlocked");
            if (player != null) harmony.Patch(player, postfix: new HarmonyMethod(typeof(RebindPlugin), nameof(BlockInput)));
            InstallZoomBindings();
            InstallCameraAxisHooks();
            InputSystem.onActionChange += ActionChanged; Discover(); InstallSettingsHooks(); InstallDriver(); InstallControllerInput();
            Logger.LogInfo("FATE Rebind ready: Controls editor ready.");
        }
        /// <summary>
        /// While input is blocked, this calls the broker's ResetInputs through reflection and skips
        /// the original tick by returning false.
        /// </summary>
        private static bool BeforeBroker(object __instance)
        {
            if (!BlocksInput) return true;
            AccessTools.Method(__instance.GetType(), "ResetInputs")?.Invoke(__instance, null);
            return false;
        }
        /// <summary>
        /// Forces the blocked getters to report true while the editor blocks input; it never forces
        /// false.
        /// </summary>
        private static void BlockInput(ref bool __result) { if (BlocksInput) __result = true; }
        /// <summary>
        /// Any bound-control change invalidates zoom routes, even one made by this plugin. Other
        /// notifications are ignored during the plugin's own changes. While input is blocked, newly
        /// enabled actions and maps are suspended at once, and enable or binding changes schedule a
        /// Discover.
        /// </summary>
        private void ActionChanged(object subject, InputActionChange change)
        {
            if (change == InputActionChange.BoundControlsChanged) zoomRoutesDirty = true;
            if (changing || suspending) return;
            if (change == InputActionChange.ActionEnabled && BlocksInput && subject is InputAction action) Suspend(action);
            else if (change == InputActionChange.ActionMapEnabled && BlocksInput && subject is InputActionMap map) foreach (var mapAction in map.actions) Suspend(mapAction);
            if (change == InputActionChange.BoundControlsChanged || change == InputActionChange.ActionEnabled || change == InputActionChange.ActionMapEnabled) nextDiscover = 0;
        }
        /// <summary>
        /// Runs once per driver callback, in this order: mode detection, dropped-provider checks,
        /// Escape handling, detach when the screen is hidden, delayed capture start, delayed
        /// restore, throttled discovery, then a signature-checked refresh and controller handling.
        /// </summary>
        private void Tick()
        {
            TickInputMode();
            var keyboard = Keyboard.current;
            // If the mod owning the slot being captured or the pending candidate removed its
            // controls, the capture is abandoned instead of writing to a dead action.
            if (captureSlot?.Entry.Removed == true || candidate?.Entry.Removed == true) { CancelCapture(); status = "That mod's controls were removed; saved settings were kept."; }
            // Escape is handled here only when no operation is running (the operation cancels on
            // Escape itself) and not just after a cancel. Escape during the delay cancels the
            // pending capture; otherwise it closes the menu.
            if (open && keyboard?.escapeKey.wasPressedThisFrame == true && operation == null && Time.unscaledTime >= cancelHandledUntil)
            {
                if (captureAt > 0) { CancelCapture(); cancelHandledUntil = Time.unscaledTime + .1f; }
                else CloseControlsMenu();
            }
            // The game can hide the settings screen without any callback here, so an open editor
            // whose root is no longer active detaches.
            if (open && nativeRoot != null && !nativeRoot.activeInHierarchy) DetachControls();
            if (captureAt > 0 && Time.unscaledTime >= captureAt) { captureAt = 0; StartCapture(); }
            if (!open && suspended.Count > 0 && Time.unscaledTime >= releaseAt) RestoreActions();
            // Discovery runs at most once a second and never during a capture or a pending
            // conflict, so the slot list does not change underneath them.
            if (Time.unscaledTime >= nextDiscover && operation == null && captureAt == 0 && candidate == null) { nextDiscover = Time.unscaledTime + 1; Discover(); RefreshControlsTab(); }
            RefreshNativeEditor(); TickController();
        }
        /// <summary>
        /// Disables an enabled action and records it in suspended. Menu and UI actions stay enabled
        /// while the keyboard surface is shown, so UI navigation and typing in the search box keep
        /// working.
        /// </summary>
        private void Suspend(InputAction action)
        {
            if (!action.enabled || (NativeEditorActive && !controllerMode &&
                    (action.actionMap?.name == "Menu" || action.actionMap?.name == "UI"))) return;
            suspended.Add(action); suspending = true;
            try { action.Disable(); }
            finally { suspending = false; }
        }
        /// <summary>
        /// Re-enables every recorded action; an action that fails is logged and skipped. The set is
        /// then cleared either way.
        /// </summary>
        private void RestoreActions()
        {
            suspending = true;
            try
            {
                foreach (var action in suspended.ToArray())
                {
                    try { action.Enable(); }
                    catch (Exception e) { Logger.LogWarning("Could not restore retired action " + action.name + ": " + e.Message); }
                }
                suspended.Clear();
            }
            finally { suspending = false; }
        }
        /// <summary>
        /// Opening cancels any capture, suspends every enabled action, stops the broker's movement
        /// through reflection and rediscovers. Closing sets releaseAt 0.2 s ahead; Tick restores
        /// the actions once it passes.
        /// </summary>
        private void SetOpen(bool value)
        {
            if (open == value) return;
            CancelCapture();
            candidate = null;
            open = value;
            if (open)
            {
                foreach (var action in InputSystem.ListEnabledActions()) Suspend(action);
                // Native broker owns held-movement state even while disabled as an action.
                var brokerType = AccessTools.TypeByName("Cleverous.Prodigy.Input.InputBroker");
                var broker = AccessTools.Property(brokerType, "Instance")?.GetValue(null, null);
                if (broker != null) AccessTools.Method(brokerType, "StopMove")?.Invoke(broker, null);
                Discover();
            }
            else releaseAt = Time.unscaledTime + .2f;
        }
        /// <summary>
        /// Rebuilds tracked and slots. Provider registrations take precedence, then the game's
        /// controls asset through any loaded asset or enabled action. Suspended entries that
        /// vanished are kept, while other missing actions are dropped along with their baselines.
        /// Stored overrides are then reapplied and the slot list rebuilt.
        /// </summary>
        private void Discover()
        {
            var found = new Dictionary<InputAction, RegisteredAction>();
            // Actions registered by other mods through the API.
            foreach (var provider in RebindApi.Providers.ToArray())
                foreach (var provided in provider.Actions)
                    found[provided.Action] = provided;
            foreach (var asset in Resources.FindObjectsOfTypeAll<InputActionAsset>())
                foreach (var map in asset.actionMaps) foreach (var action in map.actions) Add(action, asset.name);
            foreach (var action in InputSystem.ListEnabledActions()) Add(action, action.actionMap?.asset?.name ?? "Standalone");

            void Add(InputAction action, string assetName)
            {
                if (found.ContainsKey(action)) return;
                // "(Clone)" is stripped, so instantiated copies of the controls asset count as the
                // game's own.
                bool native = assetName?.Replace("(Clone)", "").Trim() == "ProdigyControls";
                // Only the game's own controller actions are picked up here.
                if (!native || !EditorInputPolicy.NativeControllerAction(action.actionMap?.name, action.name)) return;
                found[action] = new RegisteredAction
                {
                    Owner = native ? "game" : "auto." + (string.IsNullOrEmpty(assetName) ? "Standalone" : assetName),
                    OwnerName = native ? "FATE — default controls" : "Other input: " + assetName,
                    Id = action.id.ToString("D"), Action = action,
                    Label = action.name, Category = action.actionMap?.name ?? "Controls"
                };
            }
            // Only actions suspended by our editor are retained when a mod scene
            // releases them; vanilla actions still use native scene lifecycle.
            foreach (var old in tracked.Where(p => suspended.Contains(p.Key) && !p.Value.Removed).ToArray())
                if (!found.ContainsKey(old.Key)) found[old.Key] = old.Value;
            foreach (var stale in tracked.Keys.Where(a => !found.ContainsKey(a)).ToArray())
            {
                tracked.Remove(stale); baselines.Remove(stale); suspended.Remove(stale);
            }
            foreach (var pair in found)
            {
                // An entry counts as first when the action is new here or its owner or id changed;
                // its overrides are then reapplied unconditionally.
                var entry = pair.Value; var action = entry.Action; bool first = !tracked.TryGetValue(action, out var old) || old.Owner != entry.Owner || old.Id != entry.Id;
                tracked[action] = entry;
                EnsureSecondaryBindings(entry);
                if (!baselines.TryGetValue(action, out var baseline)) { baseline = new Dictionary<string, string>(); baselines[action] = baseline; }
                for (int i = 0; i < entry.Action.bindings.Count; i++)
                {
                    if (entry.Action.bindings[i].isComposite) continue;
                    string key = Key(entry, i);
                    // The first override path seen for a key is kept as its baseline and never
                    // replaced, so a reset restores it.
                    if (!baseline.ContainsKey(key)) baseline[key] = entry.Action.bindings[i].overridePath;
                    bool stored = store.TryGet(key, out var saved);
                    if (!stored) saved = baseline[key];
                    // Unsaved bindings only need reapplying when they are stick axes.
                    if (!stored && !ControllerBindingRules.StickAxis(saved ?? entry.Action.bindings[i].path)) continue;
                    // Reapply on each scan. Some Unity screen loads rebuild bindings from
                    // their defaults; a path comparison handles that as well as first start.
                    if (first || entry.Action.bindings[i].overridePath != PhysicalOverride(entry.Action, i, saved))
                    { changing = true; try { ApplyPath(entry.Action, i, saved); } finally { changing = false; } }
                }
                // While blocked, owned actions are recorded as suspended even if already disabled,
                // so they get enabled on restore. When not blocked, an owned action first seen
                // disabled is enabled.
                if (BlocksInput) { if (entry.Owned) suspended.Add(action); Suspend(action); }
                else if (entry.Owned && first && !action.enabled) action.Enable();
            }
            // When two bindings produce the same key, only the first in owner name, category and
            // label order gets a slot.
            slots.Clear(); var keys = new HashSet<string>();
            foreach (var entry in tracked.Values.OrderBy(a => a.OwnerName, StringComparer.Ordinal).ThenBy(a => a.Category).ThenBy(a => a.Label))
            {
                for (int i = 0; i < entry.Action.bindings.Count; i++)
                {
                    var binding = entry.Action.bindings[i]; if (binding.isComposite) continue;
                    string key = Key(entry, i); if (!keys.Add(key)) continue;
                    string original = binding.path ?? "";
                    // A slot is Controller when its name is a controller marker, when it has no
                    // original path but a Gamepad group, or when its path mentions Gamepad,
                    // Controller or Joystick. Position and delta paths are read-only.
                    slots.Add(new BindingSlot { Entry = entry, Index = i, Key = key, Label = BindingPresentation.Name(entry.Action.name, binding.isPartOfComposite ? binding.name : null, entry.Owner == "game", entry.Label), Category = BindingPresentation.Category(entry.Action.name, entry.Action.actionMap?.name, entry.Owner == "game", entry.Category), Map = entry.Action.actionMap?.name ?? entry.Category, Original = original, Group = SecondaryBindingPlanner.ControllerMarkerName(binding.name) || ((string.IsNullOrEmpty(original) && (binding.groups ?? "").IndexOf("Gamepad", StringComparison.OrdinalIgnoreCase) >= 0) || original.IndexOf("Gamepad", StringComparison.OrdinalIgnoreCase) >= 0 || original.IndexOf("Controller", StringComparison.OrdinalIgnoreCase) >= 0 || original.IndexOf("Joystick", StringComparison.OrdinalIgnoreCase) >= 0) ? "Controller" : "Keyboard / mouse", ReadOnly = original.EndsWith("/position", StringComparison.OrdinalIgnoreCase) || original.EndsWith("/delta", StringComparison.OrdinalIgnoreCase) });
                }
            }
        }
        /// <summary>
        /// Stores the path (or removes the key when resetting), saves, then applies the result to
        /// every tracked action sharing the slot's owner and id whose binding key matches. A reset
        /// applies the baseline override, or null when none was recorded. On failure, the in-memory
        /// store value is rolled back and the status shows the error.
        /// </summary>
        private void Change(BindingSlot slot, string path, bool reset = false)
        {
            bool had = store.TryGet(slot.Key, out string old);
            try
            {
                if (reset) store.Remove(slot.Key); else store.Set(slot.Key, path);
                store.Save(); changing = true;
                foreach (var entry in tracked.Values.Where(e => e.Owner == slot.Entry.Owner && e.Id == slot.Entry.Id))
                    for (int i = 0; i < entry.Action.bindings.Count; i++)
                        if (Key(entry, i) == slot.Key)
                        {
                            string restorePath = reset && baselines.TryGetValue(entry.Action, out var baseline) && baseline.TryGetValue(slot.Key, out var baselinePath) ? baselinePath : null;
                            ApplyPath(entry.Action, i, reset ? restorePath : path);
                        }
                status = reset ? "Binding restored." : "Binding saved.";
                // Diagnostic for save/reload verification.
                Logger.LogInfo("REBIND_SAVED " + slot.Key + " path=" + (reset ? "<reset>" : path));
            }
            catch (Exception ex)
            {
                // Roll back the in-memory store when saving fails.
                if (had) store.Set(slot.Key, old); else store.Remove(slot.Key);
                status = "Could not save binding: " + ex.Message; Logger.LogError(ex);
            }
            finally { changing = false; }
        }
        /// <summary>
        /// The target receives the new path and the other slot receives the target's previous
        /// effective path; both are saved and applied together. On failure, both stored values are
        /// rolled back, saved again and reapplied, and a second failure is only logged.
        /// </summary>
        private void SwapBindings(BindingSlot target, BindingSlot other, string newPath, string oldPath)
        {
            bool hadTarget = store.TryGet(target.Key, out string oldTarget), hadOther = store.TryGet(other.Key, out string oldOther);
            string originalOther = other.Path;
            void ApplySlot(BindingSlot slot, string path)
            {
                foreach (var entry in tracked.Values.Where(e => e.Owner == slot.Entry.Owner && e.Id == slot.Entry.Id))
                    for (int i = 0; i < entry.Action.bindings.Count; i++)
                        if (Key(entry, i) == slot.Key) ApplyPath(entry.Action, i, path);
            }
            changing = true;
            try
            {
                store.Set(target.Key, newPath); store.Set(other.Key, oldPath); store.Save();
                ApplySlot(target, newPath); ApplySlot(other, oldPath);
                status = "Bindings swapped and saved.";
            }
            catch (Exception e)
            {
                if (hadTarget) store.Set(target.Key, oldTarget); else store.Remove(target.Key);
                if (hadOther) store.Set(other.Key, oldOther); else store.Remove(other.Key);
                try { store.Save(); ApplySlot(target, oldPath); ApplySlot(other, originalOther); } catch (Exception ex) { Logger.LogError(ex); }
                status = "Swap failed; previous settings restored. " + e.Message; Logger.LogError(e);
            }
            finally { changing = false; }
        }
        /// <summary>
        /// The stored logical path is converted to a physical one first, so the stick swap and
        /// wheel canonicalisation apply to every override.
        /// </summary>
        private void ApplyPath(InputAction action, int index, string path)
        {
            var binding = action.bindings[index];
            binding.overridePath = PhysicalOverride(action, index, path);
            action.ApplyBindingOverride(index, binding);
        }
        /// <summary>
        /// Only logs; state, hooks and the driver stay in place, and Shutdown runs from RuntimeQuit
        /// instead.
        /// </summary>
        private void OnDestroy() { Logger.LogInfo("REBIND_PLUGIN_OBJECT_DESTROYED: retaining managed state, hooks and scene driver."); }
        /// <summary>
        /// Detaches a hidden editor, destroys the built editors and restores the native graphics,
        /// cancels any capture, unhooks callbacks, re-enables suspended actions, removes the
        /// Harmony patches and clears instance.
        /// </summary>
        private void Shutdown()
        {
            if (open && nativeRoot != null && !nativeRoot.activeInHierarchy) DetachControls();
            DestroyNativeEditors();
            CancelCapture(); InputSystem.onActionChange -= ActionChanged; open = false; releaseAt = 0; RestoreActions();
            InputSystem.onAfterUpdate -= TickInputMode;
            SceneManager.sceneLoaded -= SceneLoaded;
            harmony?.UnpatchSelf(); instance = null;
        }
        /// <summary>
        /// Re-attaches the driver on each scene load and after each player spawn request, then
        /// attaches one immediately.
        /// </summary>
        private void InstallDriver()
        {
            quitting = false;
            // Scene changes can destroy MonoBehaviours owned by an unloaded scene.
            // Re-attach immediately and keep one survivor alive across loads.
            SceneManager.sceneLoaded += SceneLoaded;
            var spawn = AccessTools.Method(AccessTools.TypeByName("Tableflip.PlayerManager"), "RequestPlayerSpawn");
            if (spawn != null) harmony.Patch(spawn, postfix: new HarmonyMethod(typeof(RebindPlugin), nameof(PlayerSpawned)));
            EnsureDriver();
        }
        private void SceneLoaded(Scene scene, LoadSceneMode mode) { EnsureDriver(); }
        private static void PlayerSpawned(object __instance) { instance?.EnsureDriver(__instance as Component); }
        /// <summary>
        /// Keeps one driver alive. It prefers an active player manager in a valid scene as host;
        /// otherwise it creates a standalone object kept across scene loads.
        /// </summary>
        private void EnsureDriver(Component anchor = null)
        {
            if (quitting || UnityEngine.Object.FindObjectOfType<RebindRuntimeDriver>() != null) return;
            if (anchor == null)
            {
                var type = AccessTools.TypeByName("Tableflip.PlayerManager");
                anchor = Resources.FindObjectsOfTypeAll(type).OfType<Component>()
                    .FirstOrDefault(c => c != null && c.gameObject.scene.IsValid() && c.gameObject.activeInHierarchy);
            }
            var host = anchor != null ? anchor.gameObject : new GameObject("FATE.Rebind.Runtime");
            if (anchor == null) UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent<RebindRuntimeDriver>().useGUILayout = false;
            Logger.LogInfo("REBIND_DRIVER_ATTACHED: " + host.name);
        }
        // Entry points for the runtime driver.
        internal static void RuntimeTick() { instance?.Tick(); }
        /// <summary>
        /// Runs Shutdown at most once.
        /// </summary>
        internal static void RuntimeQuit() { if (!quitting) { quitting = true; instance?.Shutdown(); } }
        internal static void RuntimeStarted() { instance?.Logger.LogInfo("REBIND_DRIVER_STARTED: runtime callbacks active."); }
        /// <summary>
        /// True only while an editor root is attached and its native settings screen is active in
        /// the hierarchy.
        /// </summary>
        private bool NativeEditorActive => nativeRoot != null && controlsScreen != null && controlsScreen.gameObject.activeInHierarchy;
        /// <summary>
        /// Both Init and SetTab on the options tabs try to install the editor, and a prefix on the
        /// pause screen's Update can suppress its shortcuts.
        /// </summary>
        private void InstallSettingsHooks()
        {
            var tabs = AccessTools.TypeByName("Tableflip.OptionsTabs");
            harmony.Patch(AccessTools.Method(tabs, "Init"), postfix: new HarmonyMethod(typeof(RebindPlugin), nameof(TabsInitialized)));
            harmony.Patch(AccessTools.Method(tabs, "SetTab"), postfix: new HarmonyMethod(typeof(RebindPlugin), nameof(TabsInitialized)));
            harmony.Patch(AccessTools.Method(AccessTools.TypeByName("Tableflip.PauseUI"), "Update"),
                prefix: new HarmonyMethod(typeof(RebindPlugin), nameof(AllowNativeTabShortcuts)));
        }
        /// <summary>
        /// Returning false skips the pause screen's Update while the editor is shown in controller
        /// mode or while a capture or conflict is pending, so its own shortcuts cannot act.
        /// </summary>
        private static bool AllowNativeTabShortcuts() =>
            instance == null || !instance.NativeEditorActive || (!instance.controllerMode && instance.captureSlot == null && instance.candidate == null);
        private static void TabsInitialized(object __instance) { instance?.TryInstallControlsTab((Component)__instance); }
        /// <summary>
        /// Failures are caught so the plugin keeps running, and each tab component logs its failure
        /// once.
        /// </summary>
        private void TryInstallControlsTab(Component tabs)
        {
            try { InstallControlsTab(tabs); }
            catch (Exception exception)
            {
                // Keep the plugin alive and report each tab's failure once.
                if (reportedUiErrors.Add(tabs.GetInstanceID()))
                    Logger.LogError("Controls editor could not attach. " + exception);
            }
        }
        /// <summary>
        /// Reads the tabs array by reflection and handles each tab whose type value is 0. Each
        /// screen gets one editor: native graphics other than window decorations are hidden with
        /// their state saved, and lifecycle callbacks reopen or detach the editor. A visible screen
        /// is activated immediately. A null screen ends the whole loop.
        /// </summary>
        private void InstallControlsTab(Component tabs)
        {
            var array = AccessTools.Field(tabs.GetType(), "tabs")?.GetValue(tabs) as Array; if (array == null) return;
            foreach (var tab in array)
            {
                var type = tab.GetType(); if (Convert.ToInt32(AccessTools.Field(type, "tabType").GetValue(tab)) != 0) continue;
                var screen = AccessTools.Field(type, "tabScreen").GetValue(tab) as GameObject; if (screen == null) return;
                if (!installedScreens.TryGetValue(screen, out var root) || root == null)
                {
                    root = BuildNativeEditor(screen.transform); installedScreens[screen] = root;
                    // The native Settings page retains hidden articles. The editor is the only
                    // visible article, without destroying those native references.
                    foreach (var graphic in screen.GetComponentsInChildren<Graphic>(true))
                        if (!graphic.transform.IsChildOf(root.transform) && !IsNativeWindowDecoration(graphic, screen.transform))
                        { referenceGraphics[graphic] = graphic.enabled; graphic.enabled = false; }
                    var lifecycle = root.AddComponent<RebindScreenLifecycle>();
                    lifecycle.Opened = () => ActivateNativeEditor(screen, tabs, root);
                    lifecycle.Closed = () => { if (controlsScreen == screen.transform) DetachControls(); };
                    Logger.LogInfo("REBIND_CONTROLS_INSTALLED: " + screen.name);
                }
                if (screen.activeInHierarchy) ActivateNativeEditor(screen, tabs, root);
            }
        }
        /// <summary>
        /// Attaches the editor to the screen being shown and opens it with a forced refresh;
        /// reopening the same screen while open is ignored.
        /// </summary>
        private void ActivateNativeEditor(GameObject screen, Component tabs, GameObject root)
        {
            // Settings Init re-runs after selection. Refresh the same live surface rather
            // than discarding its captured binding lists and causing a blank list.
            if (open && controlsScreen == screen.transform) return;
            // Any other open screen is closed first, so its suspended actions and capture are
            // released.
            if (open) SetOpen(false);
            controlsScreen = screen.transform; settingsTabs = tabs; nativeRoot = root;
            // Actions are restored before SetOpen suspends the current enabled set again, so
            // nothing stays suspended from an earlier state.
            RestoreActions(); SetOpen(true);
            if (controllerMode) { inputGuardUntil = Time.unscaledTime + .18f; EventSystem.current?.SetSelectedGameObject(null); }
            RefreshNativeEditor(true); Logger.LogInfo("REBIND_SETTINGS_OPEN: " + slots.Count + " slots");
        }
        /// <summary>
        /// Only tab components in a valid scene are used, which skips prefabs and other assets that
        /// FindObjectsOfTypeAll also returns.
        /// </summary>
        private void RefreshControlsTab()
        {
            foreach (var obj in Resources.FindObjectsOfTypeAll(AccessTools.TypeByName("Tableflip.OptionsTabs")))
                if (obj is Component c && c.gameObject.scene.IsValid()) TryInstallControlsTab(c);
        }
        private void DetachControls()
        {
            SetOpen(false); controlsScreen = null; settingsTabs = null; nativeRoot = null;
        }
        /// <summary>
        /// Tab switching is refused during a capture or a pending conflict, then uses the tabs' own
        /// NextTab or PreviousTab methods.
        /// </summary>
        private void NavigateNativeTab(int direction)
        {
            if (settingsTabs == null || operation != null || captureAt > 0 || candidate != null) return;
            // Reuse the tabs' own navigation methods.
            AccessTools.Method(settingsTabs.GetType(), direction > 0 ? "NextTab" : "PreviousTab")?.Invoke(settingsTabs, null);
        }
        /// <summary>
        /// With an active pause screen, it sets the tab to the enum value named None through
        /// reflection and then calls the resume handler. Without one, it just detaches.
        /// </summary>
        private void CloseControlsMenu()
        {
            var pauseType = AccessTools.TypeByName("Tableflip.PauseUI");
            var pause = Resources.FindObjectsOfTypeAll(pauseType).OfType<Component>()
                .FirstOrDefault(c => c != null && c.gameObject.activeInHierarchy);
            if (pause != null)
            {
                // Clear the selected tab before resuming so the editor does not
                // reappear with the same tab selection.
                if (settingsTabs != null)
                {
                    var set = AccessTools.Method(settingsTabs.GetType(), "SetTab");
                    set.Invoke(settingsTabs, new[] { Enum.Parse(set.GetParameters()[0].ParameterType, "None") });
                }
                AccessTools.Method(pauseType, "OnResumeButton")?.Invoke(pause, null);
            }
            else DetachControls();
        }
        /// <summary>
        /// Destroys every built editor and restores each hidden native graphic to its recorded
        /// state.
        /// </summary>
        private void DestroyNativeEditors()
        {
            foreach (var root in installedScreens.Values) if (root != null) UnityEngine.Object.Destroy(root);
            installedScreens.Clear();
            foreach (var pair in referenceGraphics) if (pair.Key != null) pair.Key.enabled = pair.Value;
            referenceGraphics.Clear();
        }
        /// <summary>
        /// Converts a logical override to the path actually applied. The native zoom path is
        /// canonicalised for the wheel, then StickPath applies the stick swap. When the result
        /// equals the input value, the logical override is returned unchanged, so null stays null
        /// and means no override.
        /// </summary>
        private string PhysicalOverride(InputAction action, int index, string logicalOverride)
        {
            string value = logicalOverride ?? action.bindings[index].path;
            string stick = ControllerBindingRules.StickPath(NativeZoom(action)
                ? ZoomInputPolicy.CanonicalWheel(value, action.bindings[index].name) : value, swapControllerSticks);
            return stick == value ? logicalOverride : stick;
        }
        /// <summary>
        /// Saves the flag, then reapplies stick bindings. On failure, the flag, stored value and
        /// bindings are restored, and a second failure is only logged. The controller surface is
        /// always rebuilt.
        /// </summary>
        private void SetSwapSticks(bool value)
        {
            if (swapControllerSticks == value) return;
            bool old = swapControllerSticks, had = store.TryGet(ControllerBindingRules.SwapKey, out string text);
            try
            {
                store.Set(ControllerBindingRules.SwapKey, value ? "1" : "0"); store.Save();
                swapControllerSticks = value; ReapplyBindings();
                status = value ? "Sticks swapped." : "Default sticks restored.";
                Logger.LogInfo("REBIND_STICK_SWAP " + value);
            }
            catch (Exception e)
            {
                swapControllerSticks = old;
                if (had) store.Set(ControllerBindingRules.SwapKey, text); else store.Remove(ControllerBindingRules.SwapKey);
                try { store.Save(); ReapplyBindings(); } catch (Exception ex) { Logger.LogError(ex); }
                status = "Could not save stick layout: " + e.Message; Logger.LogError(e);
            }
            controllerSignature = null;
        }
        /// <summary>
        /// Reapplies only bindings whose default path or saved path is a stick axis. The saved
        /// value comes from the store, then the baseline, then null.
        /// </summary>
        private void ReapplyBindings()
        {
            bool old = changing; changing = true;
            try
            {
                foreach (var entry in tracked.Values)
                    for (int i = 0; i < entry.Action.bindings.Count; i++)
                    {
                        if (entry.Action.bindings[i].isComposite) continue;
                        string key = Key(entry, i);
                        string saved = store.TryGet(key, out var savedPath) ? savedPath :
                            baselines.TryGetValue(entry.Action, out var baseline) && baseline.TryGetValue(key, out var basePath) ? basePath : null;
                        if (ControllerBindingRules.StickAxis(entry.Action.bindings[i].path) || ControllerBindingRules.StickAxis(saved))
                            ApplyPath(entry.Action, i, saved);
                    }
            }
            finally { changing = old; }
        }

        /// <summary>
        /// One zoom direction and the buttons that drive it while held.
        /// </summary>
        private sealed class ZoomRoute
        {
            internal int Direction;
            internal ButtonControl[] Buttons;
        }

        /// <summary>
        /// Widgets of one controller row, kept so focus updates can restyle and resync them without
        /// a rebuild.
        /// </summary>
        private sealed class ControllerRowView
        {
            internal GameObject Marker;
            internal Outline Primary;
            internal Outline Secondary;
            internal Toggle Toggle;
            internal EditorOption Option;
            internal RebindToggle ProviderToggle;
            internal RebindSlider ProviderSlider;
            internal TextMeshProUGUI ValueLabel;
        }

        /// <summary>
        /// One displayed row: either up to two binding inputs, an editor option, a provider toggle
        /// or a provider slider.
        /// </summary>
        private sealed class BindingRow
        {
            internal string Label;
            internal string Category;
            internal string Owner;
            internal string OwnerName;
            internal BindingSlot[] Inputs;
            internal EditorOption Option;
            internal RebindToggle ProviderToggle;
            internal RebindSlider ProviderSlider;
            internal bool IsOption => Option != EditorOption.None;
            internal bool IsProviderToggle => ProviderToggle != null;
            /// <summary>
            /// True for every row that is changed in place rather than captured: editor options,
            /// provider toggles and provider sliders.
            /// </summary>
            internal bool HasToggle => IsOption || IsProviderToggle || ProviderSlider != null;
        }

        /// <summary>
        /// One non-composite binding of a tracked action, with its store key and display data.
        /// </summary>
        private sealed class BindingSlot
        {
            internal RegisteredAction Entry;
            internal int Index;
            internal string Key;
            internal string Label;
            internal string Map;
            /// <summary>
            /// The binding's default path when discovered, used for grouping and editability; Path
            /// below gives the current effective path.
            /// </summary>
            internal string Original;
            internal string Group;
            internal string Category;
            internal bool ReadOnly;
            internal InputAction Action => Entry.Action;
            /// <summary>
            /// effectivePath includes any applied override, so it reflects saved and swapped
            /// bindings.
            /// </summary>
            internal string Path => Action.bindings[Index].effectivePath;
        }
    }
}
