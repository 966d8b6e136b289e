/*
 * Registers a provider with RebindApi in Awake and, through it, a button the API creates from a
 * default key, an InputAction the mod builds and enables itself, and a toggle and a slider whose
 * setters store and log the new value. Update polls both inputs each frame, and OnDestroy disposes
 * the provider.
 */
using BepInEx;
using PrisaDex.Rebind;
using UnityEngine.InputSystem;

/// <summary>Another mod that shows its controls on the Controls page through RebindApi.</summary>
[BepInPlugin("example.rebind.mod", "Example Mod", "1.0.0")]
public sealed class ExampleMod : BaseUnityPlugin {
  RebindProvider provider;
  RebindButton dash;
  InputAction wave;
  bool glow;
  float volume = .5f;
  void Awake() {
    provider = RebindApi.RegisterProvider("example.rebind.mod", "Example Mod");
    dash = provider.RegisterButton("dash", "Dash", "<Keyboard>/v", "Moves");
    wave = new InputAction("Wave", InputActionType.Button, "<Keyboard>/n");
    wave.Enable();
    provider.RegisterAction("wave", wave, "Wave", "Moves");
    provider.RegisterToggle("glow", "Glow", () => glow, value => { glow = value; Logger.LogInfo("EXAMPLE_GLOW " + value); }, "Options");
    provider.RegisterSlider("volume", "Volume", () => volume, value => { volume = value; Logger.LogInfo("EXAMPLE_VOLUME " + value.ToString("0.00")); }, 0, 1, .05f, "Options");
  }
  void OnDestroy() => provider.Dispose();
  void Update() {
    if (dash.WasPressedThisFrame) Logger.LogInfo("EXAMPLE_DASH pressed");
    if (wave.WasPressedThisFrame()) Logger.LogInfo("EXAMPLE_WAVE pressed");
  }
}
