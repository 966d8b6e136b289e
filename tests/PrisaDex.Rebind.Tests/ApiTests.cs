/*
 * Tests the mod API end to end. A provider registered under an id adds buttons, toggles, sliders
 * or existing input actions as rows, and the tests drive the page and simulated keys to check the
 * handles, the game and the bindings file. Each test disposes its provider in finally so the id is
 * free for the next one.
 */
using System;
using System.IO;
using UnityEngine.InputSystem;
using Xunit;

namespace PrisaDex.Rebind.Tests {
public class ApiTests : Game {
  [Fact]
  public void AModButtonReboundOnThePageAnswersToTheNewKeyAndIsSavedUnderTheModsKey() {
    var provider = RebindApi.RegisterProvider("test.mod", "Test Mod");
    try {
      var jump = provider.RegisterButton("jump", "Jump", "<Keyboard>/u");
      OpenPage();
      // K is captured, but while the page stays open the button does not report it as pressed.
      Run("click Jump", "wait 0.3", "tap <Keyboard>/k", "wait 0.2", "press <Keyboard>/k", "frames 1");
      Assert.False(jump.IsPressed);
      Run("release <Keyboard>/k", "tap <Keyboard>/escape", "wait 0.3", "press <Keyboard>/k", "frames 1");
      Assert.True(jump.IsPressed && jump.WasPressedThisFrame);
      // The stored key joins provider id, button id and slot with '|', and the path is
      // XML-escaped.
      Assert.Contains("key=\"test.mod|jump|primary\" path=\"&lt;Keyboard&gt;/k\"", File.ReadAllText(BindingsFile));
    } finally { provider.Dispose(); }
  }

  [Fact]
  public void RegistrationsWithoutAUsableIdOrCallbacksAreRefused() {
    // Refused ids are empty, blank, 97 characters long, containing the '|' key separator, auto.mod
    // and game; game is the key prefix of the built-in actions.
    foreach (var id in new[] { "", " ", new string('m', 97), "a|b", "auto.mod", "game" })
      Assert.Throws<ArgumentException>(() => RebindApi.RegisterProvider(id, "Bad"));
    var provider = RebindApi.RegisterProvider("test.mod", "Test Mod");
    try {
      Assert.Throws<InvalidOperationException>(() => RebindApi.RegisterProvider("test.mod", "Again"));
      provider.RegisterButton("jump", "Jump", "<Keyboard>/u");
      Assert.Throws<ArgumentException>(() => provider.RegisterButton("jump", "Jump", "<Keyboard>/u"));
      provider.RegisterToggle("glow", "Glow", () => true, v => { }, null);
      Assert.Throws<ArgumentException>(() => provider.RegisterToggle("glow", "Glow", () => true, v => { }, null));
      Assert.Throws<ArgumentException>(() => provider.RegisterToggle("dim", "Dim", null, v => { }, null));
      Assert.Throws<ArgumentException>(() => provider.RegisterSlider("size", "Size", () => 1, null, 0, 1, .1f, null));
    } finally { provider.Dispose(); }
  }

  [Fact]
  public void DisposeRemovesTheRowsAndLeavesHandlesInert() {
    var provider = RebindApi.RegisterProvider("test.mod", "Test Mod");
    var kept = new InputAction("Kept", InputActionType.Button, "<Keyboard>/u"); kept.Enable();
    provider.RegisterAction("kept", kept, "Kept");
    var jump = provider.RegisterButton("jump", "Jump", "<Keyboard>/y");
    int writes = 0;
    var toggle = provider.RegisterToggle("glow", "Glow", () => true, v => writes++, null);
    var slider = provider.RegisterSlider("size", "Size", () => 3, v => writes++, 2, 4, 1, null);
    OpenPage();
    Assert.NotNull(Line("Jump"));
    Run("tap <Keyboard>/escape", "wait 0.3");
    provider.Dispose();
    // After Dispose, writes are ignored and the handles read defaults instead of calling the
    // getters: false for the toggle, and for the slider its minimum 2 rather than 3.
    toggle.Value = true; slider.Value = 3;
    Assert.Equal(0, writes);
    Assert.False(toggle.Value);
    Assert.Equal(2, slider.Value);
    // Dispose stops only its own button; the action the mod passed in stays enabled and still
    // answers U.
    Run("press <Keyboard>/y", "press <Keyboard>/u", "frames 1");
    Assert.False(jump.IsPressed);
    Assert.True(kept.enabled && kept.IsPressed());
    Run("release <Keyboard>/y", "release <Keyboard>/u");
    OpenPage();
    Assert.Null(Line("Jump"));
    Assert.Null(Line("Kept"));
  }

  [Fact]
  public void SlidersClampTheirValuesSwapReversedBoundsAndTakeDecimalsFromTheStep() {
    var provider = RebindApi.RegisterProvider("test.mod", "Test Mod");
    try {
      float stored = 3;
      // The reversed bounds 5 and 1 become the range 1 to 5, so 10 stores 5 and -1 stores 1.
      var slider = provider.RegisterSlider("size", "Size", () => stored, v => stored = v, 5, 1, 2, null);
      slider.Value = 10;
      Assert.Equal(5, stored);
      slider.Value = -1;
      Assert.Equal(1, stored);
      Assert.Equal("1", slider.Text);
      // Text also clamps the getter's 0.25 up to the minimum 1, and shows no decimals because the
      // step 2 is whole.
      stored = 0.25f;
      Assert.Equal("1", slider.Text);
      // A step of 0.05 gives two decimals and 0.5 gives one, so 0.25 is rounded to 0.3.
      Assert.Equal("0.25", provider.RegisterSlider("fine", "Fine", () => .25f, v => { }, 0, 1, .05f, null).Text);
      Assert.Equal("0.3", provider.RegisterSlider("half", "Half", () => .25f, v => { }, 0, 1, .5f, null).Text);
    } finally { provider.Dispose(); }
  }
}
}
