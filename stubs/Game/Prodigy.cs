// Stand-in for the game's own classes: the singleton base, camera, player, input broker and its input asset.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Cleverous.Prodigy.Input;
using Tableflip;
using UnityEngine;
using UnityEngine.InputSystem;

public class SingletonBehaviour<T> : MonoBehaviour where T : SingletonBehaviour<T> {
  public static T Instance { get; private set; }
  protected virtual void Awake() => Instance = (T)this;
}

namespace Cleverous.Prodigy {
public class Vitals { public bool IsDead; }
public interface IAgent {
  Vitals Vitals { get; }
  Transform MyTransform { get; }
}

/// <summary>Walks by the movement the broker hands it, unless input is blocked.</summary>
public class ProdigyPlayer : MonoBehaviour, IAgent {
  public Vitals Vitals { get; } = new Vitals();
  public Transform MyTransform => transform;
  public Vector2 Movement, Position;
  public string LastAction = "none";
  public bool IsInputBlocked { [MethodImpl(MethodImplOptions.NoInlining)] get => Vitals.IsDead; }
  bool Blocked => IsInputBlocked || InputBlocker.Blocked;
  public void Act(string action) { if (!Blocked) LastAction = action + " at frame " + Time.frameCount; }
  private void Update() { if (!Blocked) Position += Movement * (5f * Time.deltaTime); }
}

public class ProdigyCamera : MonoBehaviour {
  private Vector3 targetZoomAmount = new Vector3(0, 0, -12), camMinZoom = new Vector3(0, 0, -4), camMaxZoom = new Vector3(0, 0, -20);
  private IAgent m_follow;
  private float rotation;
  public float TargetZoom => targetZoomAmount.z;
  public float Rotation => rotation;
  private void Update() {
    if (m_follow == null) m_follow = FindObjectOfType<ProdigyPlayer>();
    if (InputBroker.Instance != null) rotation += InputBroker.Instance.CameraRotateInputValue * 90f * Time.deltaTime;
    // Held W and S zoom the camera natively.
    if (UnityEngine.Input.GetKey(KeyCode.W)) Zoom(10f * Time.deltaTime);
    if (UnityEngine.Input.GetKey(KeyCode.S)) Zoom(-10f * Time.deltaTime);
  }
  void Zoom(float amount) => targetZoomAmount.z = Mathf.Clamp(targetZoomAmount.z + amount, Math.Min(camMinZoom.z, camMaxZoom.z), Math.Max(camMinZoom.z, camMaxZoom.z));
  /// <summary>The zoom action's event.</summary>
  public void OnCamZoomInput(float value) => Zoom(value);
}
}

namespace Cleverous.Prodigy.Input {
/// <summary>The game's input asset and its wrapper; its ids are fixed, as a saved asset's are.</summary>
public class ProdigyControls {
  static readonly string[] Layout = {
    "CharacterInputs/Fire1 <Mouse>/leftButton <Gamepad>/rightTrigger", "CharacterInputs/Fire2 <Mouse>/rightButton <Gamepad>/leftTrigger",
    "CharacterInputs/Interact <Keyboard>/e <Gamepad>/buttonSouth", "CharacterInputs/Rage <Keyboard>/r <Gamepad>/buttonNorth",
    "CharacterInputs/CycleWeapon <Keyboard>/tab <Gamepad>/buttonWest", "CharacterInputs/Stationary <Keyboard>/leftShift",
    "CharacterInputs/Map <Keyboard>/m <Gamepad>/select", "CharacterInputs/HotbarOne <Keyboard>/1 <Gamepad>/dpad/up",
    "CharacterInputs/HotbarTwo <Keyboard>/2 <Gamepad>/dpad/right", "CharacterInputs/HotbarThree <Keyboard>/3 <Gamepad>/dpad/down",
    "CharacterInputs/HotbarFour <Keyboard>/4 <Gamepad>/dpad/left", "CharacterInputs/ToggleRun <Keyboard>/leftCtrl <Gamepad>/rightStickPress",
    "CharacterInputs/ToggleItems <Keyboard>/leftAlt", "CharacterInputs/SpellWheel <Keyboard>/q <Gamepad>/leftShoulder",
    "CharacterInputs/PetAndAllyFocus <Keyboard>/f <Gamepad>/rightShoulder",
    "CharacterInputs/CameraZoom axis:<Mouse>/scroll/down:<Mouse>/scroll/up <Gamepad>/rightStick/y",
    "CharacterInputs/CameraRotate axis:<Keyboard>/z:<Keyboard>/x <Gamepad>/rightStick/x",
    "CharacterInputs/SpellSlot1 <Keyboard>/5", "CharacterInputs/SpellSlot2 <Keyboard>/6", "CharacterInputs/SpellSlot3 <Keyboard>/7",
    "CharacterInputs/SpellSlot4 <Keyboard>/8", "CharacterInputs/SpellSlot5 <Keyboard>/9", "CharacterInputs/SpellSlot6 <Keyboard>/0",
    "CharacterInputs/Look <Mouse>/position <Gamepad>/rightStick",
    "Persistent/AltInteract <Keyboard>/g", "Persistent/Skills <Keyboard>/c", "Persistent/Spellbook <Keyboard>/b",
    "Persistent/Quest <Keyboard>/j", "Persistent/Inventory <Keyboard>/i <Gamepad>/buttonEast", "Persistent/Menu <Keyboard>/escape <Gamepad>/start",
    "Persistent/Move vector:<Keyboard>/w:<Keyboard>/s:<Keyboard>/a:<Keyboard>/d <Gamepad>/leftStick",
    "Menu/SortInventory <Keyboard>/t <Gamepad>/buttonNorth", "Menu/QuickMoveItems <Keyboard>/leftShift <Gamepad>/buttonWest",
    "Menu/LockItems <Keyboard>/l <Gamepad>/rightStickPress",
    "UI/Navigate vector:<Keyboard>/upArrow:<Keyboard>/downArrow:<Keyboard>/leftArrow:<Keyboard>/rightArrow <Gamepad>/leftStick <Gamepad>/dpad",
    "UI/Submit <Keyboard>/enter <Gamepad>/buttonSouth", "UI/Cancel <Keyboard>/escape <Gamepad>/buttonEast", "UI/Point <Mouse>/position",
    "UI/Click <Mouse>/leftButton", "UI/ScrollWheel <Mouse>/scroll", "UI/LeftToggle <Gamepad>/leftShoulder", "UI/RightToggle <Gamepad>/rightShoulder",
  };
  static InputActionAsset shared;
  public InputActionAsset asset { get; }
  public CharacterInputsActions CharacterInputs => new CharacterInputsActions(asset);
  public ProdigyControls() { asset = shared == null ? shared = Build() : shared; }
  public struct CharacterInputsActions {
    readonly InputActionAsset asset;
    internal CharacterInputsActions(InputActionAsset asset) { this.asset = asset; }
    public InputAction CameraZoom => asset.FindAction("CharacterInputs/CameraZoom");
    public InputAction CameraRotate => asset.FindAction("CharacterInputs/CameraRotate");
  }
  static InputActionAsset Build() {
    var asset = ScriptableObject.CreateInstance<InputActionAsset>(); asset.name = "ProdigyControls";
    foreach (var line in Layout) {
      var parts = line.Split(' '); var names = parts[0].Split('/');
      var map = asset.actionMaps.FirstOrDefault(m => m.name == names[0]) ?? asset.AddActionMap(names[0]);
      bool value = new[] { "Move", "Look", "CameraZoom", "CameraRotate", "Navigate", "Point", "ScrollWheel" }.Contains(names[1]);
      var action = map.AddAction(names[1], value ? InputActionType.Value : InputActionType.Button);
      foreach (var path in parts.Skip(1)) {
        string group = path.StartsWith("<Gamepad>") ? "Gamepad" : "Keyboard&Mouse";
        if (!path.Contains(":")) { action.AddBinding(new InputBinding { path = path, groups = group }); continue; }
        var pieces = path.Split(':'); bool axis = pieces[0] == "axis";
        action.AddBinding(new InputBinding { name = axis ? "1D Axis" : "2D Vector", path = axis ? "1DAxis" : "2DVector", isComposite = true });
        var sides = axis ? new[] { "negative", "positive" } : new[] { "up", "down", "left", "right" };
        for (int i = 0; i < sides.Length; i++)
          action.AddBinding(new InputBinding { name = sides[i], path = pieces[i + 1], groups = group, isPartOfComposite = true });
      }
    }
    return asset;
  }
}

/// <summary>Reads the game's actions each tick into the player, the camera and the pause menu.</summary>
public class InputBroker : SingletonBehaviour<InputBroker> {
  public enum InputBehavior { Player, Editor }
  public InputBehavior LocalInputBehavior = InputBehavior.Editor;
  public ProdigyControls Inputs;
  protected override void Awake() {
    base.Awake(); Inputs = new ProdigyControls();
    foreach (var map in Inputs.asset.actionMaps) map.Enable();
  }
  public float CameraRotateInputValue { [MethodImpl(MethodImplOptions.NoInlining)] get => Inputs.CharacterInputs.CameraRotate.ReadValue<float>(); }
  public float CameraZoomInputValue { [MethodImpl(MethodImplOptions.NoInlining)] get => Inputs.CharacterInputs.CameraZoom.ReadValue<float>(); }
  private void Update() => ManagedTick();
  private void ManagedTick() {
    var pad = Gamepad.current; var mouse = Mouse.current;
    if (pad != null && (pad.allControls.OfType<UnityEngine.InputSystem.Controls.ButtonControl>().Any(b => b.wasPressedThisFrame) || pad.leftStick.ReadValue().magnitude > .5f || pad.rightStick.ReadValue().magnitude > .5f))
      LocalInputBehavior = InputBehavior.Player;
    else if (Keyboard.current.anyKey.wasPressedThisFrame || mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame || mouse.scroll.ReadValue().sqrMagnitude > 0)
      LocalInputBehavior = InputBehavior.Editor;
    var player = FindObjectOfType<Prodigy.ProdigyPlayer>();
    if (player != null) player.Movement = Inputs.asset.FindAction("Persistent/Move").ReadValue<Vector2>();
    foreach (var action in Inputs.asset.actionMaps.Where(m => m.name != "UI").SelectMany(m => m.actions).Where(a => a.type == InputActionType.Button && a.WasPressedThisFrame())) {
      player?.Act(action.name);
      if (action.name == "Menu") PauseUI.Toggle();
    }
    float zoom = CameraZoomInputValue;
    if (zoom != 0) FindObjectOfType<Prodigy.ProdigyCamera>()?.OnCamZoomInput(zoom);
  }
  /// <summary>Clears the held movement handed to the player.</summary>
  public void ResetInputs() { var player = FindObjectOfType<Prodigy.ProdigyPlayer>(); if (player != null) player.Movement = Vector2.zero; }
  public void StopMove() => ResetInputs();
}
}
