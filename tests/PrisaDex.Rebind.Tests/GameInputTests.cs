/*
 * Tests how the rebind layer changes game input. While the page is open, movement is blocked, and
 * closing the page restores the actions. The wheel zooms one notch a frame within a clamp, and
 * turning wheel zoom off lets a bound key zoom instead.
 */
using System.Linq;
using Cleverous.Prodigy;
using Cleverous.Prodigy.Input;
using Tableflip;
using UnityEngine;
using Xunit;

namespace PrisaDex.Rebind.Tests {
public class GameInputTests : Game {
  static ProdigyPlayer Player => Object.FindObjectOfType<ProdigyPlayer>();
  static float Zoom => Object.FindObjectOfType<ProdigyCamera>().TargetZoom;

  [Fact]
  public void HeldMovementStopsWhileThePageIsOpenAndEscapeClosesItBackToTheGame() {
    // Map is disabled first so the final check can show that closing the page restores exactly the
    // previous enabled states.
    Action("CharacterInputs/Map").Disable();
    Run("press <Keyboard>/w", "frames 10");
    Assert.True(Player.Position.y > 0);
    OpenPage();
    var held = Player.Position.y;
    Run("frames 30");
    Assert.Equal(held, Player.Position.y);
    Assert.True(InputBlocker.Blocked && Player.IsInputBlocked);
    Assert.False(Action("Persistent/Move").enabled);
    Run("tap <Keyboard>/escape", "wait 0.3", "frames 10");
    Assert.True(Player.Position.y > held);
    Assert.DoesNotContain("Paused", Host.State() + Host.Show());
    var asset = Resources.FindObjectsOfTypeAll<UnityEngine.InputSystem.InputActionAsset>().Single(a => a.name == "ProdigyControls");
    Assert.Equal(new[] { "Map" }, asset.actionMaps.SelectMany(m => m.actions).Where(a => !a.enabled).Select(a => a.name));
  }

  [Fact]
  public void TheWheelZoomsOneNotchAFrameWithinTheClampAndHeldWDoesNotZoom() {
    Run("scroll 1");
    Assert.Equal(-11, Zoom);
    // A single scroll of 3 still zooms just one step, from -11 to -10.
    Run("scroll 3");
    Assert.Equal(-10, Zoom);
    Run("scroll -1");
    Assert.Equal(-11, Zoom);
    // Ten more notches from -11 would reach -1, but the clamp stops the zoom at -4.
    for (int i = 0; i < 10; i++) Run("scroll 1");
    Assert.Equal(-4, Zoom);
    // A held movement key must leave the zoom unchanged.
    Run("press <Keyboard>/s", "frames 30", "release <Keyboard>/s", "frames 1");
    Assert.Equal(-4, Zoom);
  }

  [Fact]
  public void NothingZoomsWhileABlockingMenuIsOpenAnItemIsDraggedOrTheAgentIsDead() {
    try {
      InputBlocker.AnyBlockingUiMenuIsOpen = true; Run("scroll 1");
      InputBlocker.AnyBlockingUiMenuIsOpen = false; InventoryUI.IsDraggingItem = true; Run("scroll 1");
      InventoryUI.IsDraggingItem = false; Player.Vitals.IsDead = true; Run("scroll 1");
      // Each of the three blocking states stops the wheel, so the zoom stays at -12.
      Assert.Equal(-12, Zoom);
    } finally { InputBlocker.AnyBlockingUiMenuIsOpen = InventoryUI.IsDraggingItem = false; }
  }

  [Fact]
  public void WithWheelZoomOffABoundKeyZoomsWhileHeldAndTheWheelDoesNot() {
    OpenPage();
    // The Zoom in row appears only after wheel zoom is switched off.
    Assert.Null(Line("Zoom in"));
    Run("click Use scroll wheel for zoom", "frames 2");
    Run("click Zoom in 3", "wait 0.3", "tap <Keyboard>/p", "wait 0.2", "tap <Keyboard>/escape", "wait 0.3");
    Run("press <Keyboard>/p", "frames 30", "release <Keyboard>/p", "frames 1");
    // Holding P for 30 frames zooms to about -8, and the wheel then does nothing.
    Assert.Equal(-8, Zoom, 1);
    Run("scroll 1");
    Assert.Equal(-8, Zoom, 1);
    Restart();
    OpenPage();
    Assert.StartsWith("Use scroll wheel for zoom  [ ]", Line("Use scroll wheel for zoom"));
  }
}
}
