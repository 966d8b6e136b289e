/*
 * Tests the built-in game bindings, both through the page and through the store directly. The
 * cases cover capture, cancel and timeout, a conflict swap, clear and reset, and what is written
 * to or kept in the XML file. Primary reads the first binding of a game action, and Capture clicks
 * a row cell and taps a control while it listens.
 */
using System.IO;
using System.Linq;
using Tableflip;
using Xunit;

namespace PrisaDex.Rebind.Tests {
public class BindingTests : Game {
  static string Primary(string action) => Action(action).bindings[0].effectivePath;
  /// <summary>
  /// Cell 1 starts a capture; the tests also click cell 2 to clear a binding and cell 5 to reset
  /// it.
  /// </summary>
  static void Capture(string row, string control, int cell = 1) => Run($"click {row} {cell}", "wait 0.3", $"tap {control}", "wait 0.2");

  [Fact]
  public void ACapturedKeyIsSavedAppliedInTheGameAndAppliedAgainOnTheNextStart() {
    OpenPage();
    Capture("Attack / interact", "<Keyboard>/k");
    Assert.StartsWith("Attack / interact  [K]", Line("Attack / interact"));
    Assert.Contains("Binding saved.", Host.Show());
    Assert.Matches("key=\"game\\|[^\"]+\" path=\"&lt;Keyboard&gt;/k\"", File.ReadAllText(BindingsFile));
    // With the page closed, tapping K must fire Fire1 in the game, which shows up as the last
    // action in the host state.
    Run("tap <Keyboard>/escape", "wait 0.3", "tap <Keyboard>/k");
    Assert.StartsWith("Fire1", Host.State().Split('\n')[1].Split("last action ")[1]);
    Restart();
    Assert.Equal("<Keyboard>/k", Primary("CharacterInputs/Fire1"));
  }

  [Fact]
  public void ACaptureEndsWithoutABindingOnEscapeOrTimeoutAndTakesNoGamepadPress() {
    OpenPage();
    // During a keyboard capture a gamepad press is ignored, so the row is still listening
    // afterwards.
    Run("gamepad on", "click Attack / interact", "wait 0.3", "tap <Gamepad>/buttonSouth", "wait 0.2");
    Assert.Contains("Listening: Attack / interact", Host.Show());
    Run("tap <Keyboard>/escape", "frames 2");
    Assert.Contains("Rebinding cancelled; previous binding kept.", Host.Show());
    Assert.NotNull(Line("Attack / interact"));
    // A wait of 15.5 seconds runs past the capture timeout, which cancels just as Escape does.
    Run("click Attack / interact", "wait 15.5");
    Assert.Contains("Rebinding cancelled; previous binding kept.", Host.Show());
    Assert.Equal("<Mouse>/leftButton", Primary("CharacterInputs/Fire1"));
  }

  [Fact]
  public void AConflictResolvedBySwapExchangesTheTwoBindings() {
    OpenPage();
    Capture("Attack / interact", "<Keyboard>/e");
    Assert.Contains("Also used by: FATE — default controls / Interact.", Host.Show());
    Run("click Swap bindings", "frames 2");
    Assert.Equal("<Keyboard>/e", Primary("CharacterInputs/Fire1"));
    Assert.Equal("<Mouse>/leftButton", Primary("CharacterInputs/Interact"));
  }

  [Fact]
  public void ClearingGivesUnboundAndResetRestoresTheBindingFoundAtStart() {
    OpenPage();
    Run("click Attack / interact 2", "frames 2");
    Assert.StartsWith("Attack / interact  [Unbound]", Line("Attack / interact"));
    // A cleared binding is saved as an empty path, which is not the same as having no entry.
    Assert.Contains("path=\"\"", File.ReadAllText(BindingsFile));
    Run("click Attack / interact 5", "frames 2");
    Assert.Equal("<Mouse>/leftButton", Primary("CharacterInputs/Fire1"));
    // Reset drops the entry from the file instead of saving the default path.
    Assert.DoesNotContain("<Binding", File.ReadAllText(BindingsFile));
  }

  [Fact]
  public void ASettingsFileThatFailsToLoadIsLeftUntouchedAndTheEditorSaysSo() {
    Directory.CreateDirectory(Path.GetDirectoryName(BindingsFile));
    File.WriteAllText(BindingsFile, "<Other version=\"1\" />");
    Restart();
    OpenPage();
    // A file with a foreign root element fails to load and is not overwritten.
    Assert.Contains("Settings could not be loaded; original file preserved.", Host.Show());
    Assert.Equal("<Other version=\"1\" />", File.ReadAllText(BindingsFile));
  }

  /// <summary>
  /// The cases are a wrong root element, version 2, a duplicate key and a key of 601 characters;
  /// each Load throws InvalidDataException.
  /// </summary>
  [Theory]
  [InlineData("<Other version=\"1\"><Binding key=\"a\" path=\"x\" /></Other>")]
  [InlineData("<FateRebind version=\"2\"><Binding key=\"a\" path=\"x\" /></FateRebind>")]
  [InlineData("<FateRebind version=\"1\"><Binding key=\"a\" path=\"x\" /><Binding key=\"a\" path=\"y\" /></FateRebind>")]
  [InlineData("<FateRebind version=\"1\"><Binding key=\"LONG\" path=\"x\" /></FateRebind>")]
  public void TheStoreRefusesABadFileAndKeepsItsBindingsAndTheFile(string xml) {
    var file = Path.Combine(Config, "bad.xml"); Directory.CreateDirectory(Config);
    // xml is reassigned so that the final check compares against the text actually written.
    File.WriteAllText(file, xml = xml.Replace("LONG", new string('k', 601)));
    var store = new BindingStore(file); store.Set("kept", "<Keyboard>/k");
    Assert.Throws<InvalidDataException>(() => store.Load());
    Assert.True(store.TryGet("kept", out var path) && path == "<Keyboard>/k" && store.Count == 1);
    Assert.Equal(xml, File.ReadAllText(file));
  }

  [Fact]
  public void ASaveKeepsThePreviousFileAsBak() {
    var file = Path.Combine(Config, "store.xml");
    var store = new BindingStore(file); store.Set("a", "<Keyboard>/a"); store.Save();
    store.Set("a", "<Keyboard>/b"); store.Save();
    // The second save moves the first file, which holds A, to .bak.
    Assert.Contains("&lt;Keyboard&gt;/a", File.ReadAllText(file + ".bak"));
    Assert.Contains("&lt;Keyboard&gt;/b", File.ReadAllText(file));
  }
}
}
