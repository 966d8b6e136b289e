/*
 * Tests the controller surface of the page. A pad button switches to it, and the D-pad moves the »
 * cursor between rows. South captures or toggles, West clears, East closes the page or, when held,
 * cancels, and the shoulders change the page. Down taps the D-pad down one row at a time.
 */
using System.IO;
using System.Linq;
using Cleverous.Prodigy.Input;
using Xunit;

namespace PrisaDex.Rebind.Tests {
public class ControllerTests : Game {
  /// <summary>The page opens, a pad button switches it to the controller surface.</summary>
  static void OpenOnPad() => Run("gamepad on", "tap <Keyboard>/escape", "click Settings", "frames 2", "tap <Gamepad>/buttonSouth", "frames 15");
  static void Down(int rows) { for (int i = 0; i < rows; i++) Run("tap <Gamepad>/dpad/down"); }

  [Fact]
  public void APadButtonAssignedWithSouthIsSavedAndWestClearsIt() {
    OpenOnPad();
    Assert.Contains("FATE REBIND — CONTROLLER", Host.Show());
    // Six rows down lands on Attack / interact, which shows its right trigger binding and an empty
    // [+] slot.
    Down(6);
    Assert.StartsWith("»  Attack / interact  [Icon-Xbox_rightTrigger]  [+]", Line("»"));
    Run("tap <Gamepad>/buttonSouth", "wait 0.3", "tap <Gamepad>/leftStickPress", "wait 1.1");
    Assert.Equal("<Gamepad>/leftStickPress", Action("CharacterInputs/Fire1").bindings[1].effectivePath);
    Assert.Contains("path=\"&lt;Gamepad&gt;/leftStickPress\"", File.ReadAllText(BindingsFile));
    Run("tap <Gamepad>/buttonWest", "frames 2");
    Assert.StartsWith("»  Attack / interact  [+]", Line("»"));
    // Right shoulder moves to a page showing Master volume, and left shoulder comes back.
    Run("tap <Gamepad>/rightShoulder", "wait 0.3");
    Assert.Contains("Master volume", Host.Show());
    Run("tap <Gamepad>/leftShoulder", "frames 15");
    Assert.Contains("FATE REBIND — CONTROLLER", Host.Show());
    Run("tap <Gamepad>/buttonEast", "wait 0.3");
    Assert.Null(Line("»"));
  }

  [Fact]
  public void KeyboardActivityOrLosingThePadReturnsToTheKeyboardSurface() {
    OpenOnPad();
    Run("tap <Keyboard>/t", "frames 2");
    Assert.DoesNotContain("CONTROLLER", Host.Show());
    Run("tap <Gamepad>/buttonNorth", "frames 2");
    Assert.Contains("CONTROLLER", Host.Show());
    Run("gamepad off", "frames 2");
    Assert.DoesNotContain("CONTROLLER", Host.Show());
  }

  [Fact]
  public void HoldingEastCancelsACaptureAndATapOfEastIsCaptured() {
    OpenOnPad();
    Down(6);
    // Holding East for 0.8 seconds cancels the capture, and the right trigger binding stays.
    Run("tap <Gamepad>/buttonSouth", "wait 0.3", "press <Gamepad>/buttonEast", "wait 0.8", "release <Gamepad>/buttonEast", "frames 2");
    Assert.Contains("Rebinding cancelled; previous binding kept.", Host.Show());
    Assert.Equal("<Gamepad>/rightTrigger", Action("CharacterInputs/Fire1").bindings[1].effectivePath);
    // A short tap of East is taken as a binding, since the conflict choices appear.
    Run("frames 30", "tap <Gamepad>/buttonSouth", "wait 0.3", "tap <Gamepad>/buttonEast", "wait 1.1");
    Assert.Contains("[Keep both]  [Swap]  [Cancel]", Host.Show());
  }

  [Fact]
  public void SwapSticksExchangesMovesStickAndHoldsAfterARestart() {
    OpenOnPad();
    // South on the first row toggles swap sticks, after which binding 5 of Move reads the right
    // stick.
    Run("tap <Gamepad>/buttonSouth", "frames 2");
    Assert.Equal("<Gamepad>/rightStick", Action("Persistent/Move").bindings[5].effectivePath);
    Restart();
    Assert.Equal("<Gamepad>/rightStick", Action("Persistent/Move").bindings[5].effectivePath);
  }

  [Fact]
  public void InvertCameraLeftRightFlipsTheRotateAxisInControllerMode() {
    // Before the option is set, a right stick x of 0.8 gives a rotate value of -0.8.
    Run("gamepad on", "stick <Gamepad>/rightStick 0.8 0", "frames 2");
    Assert.Equal(-0.8f, InputBroker.Instance.CameraRotateInputValue);
    Run("stick <Gamepad>/rightStick 0 0", "frames 2");
    OpenOnPad();
    // On the second row, D-pad right flips the invert option, then East closes the page.
    Run("tap <Gamepad>/dpad/down", "tap <Gamepad>/dpad/right", "tap <Gamepad>/buttonEast", "wait 0.3");
    Run("stick <Gamepad>/rightStick 0.8 0", "frames 2");
    Assert.Equal(0.8f, InputBroker.Instance.CameraRotateInputValue);
  }
}
}
