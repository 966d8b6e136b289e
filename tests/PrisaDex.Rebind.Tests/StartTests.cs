/*
 * Checks the secondary binding slots that game actions gain at start.
 */
using System.Linq;
using Xunit;

namespace PrisaDex.Rebind.Tests {
public class StartTests : Game {
  [Fact]
  public void GameActionsGainTheirSecondarySlotsWithTheSameIdsOnEveryStart() {
    // Slots records name, id and path for each binding, so equal strings after a restart prove the
    // ids are stable.
    string Slots() => string.Join(";", Action("CharacterInputs/Fire1").bindings.Select(b => b.name + "=" + b.id + "=" + b.effectivePath));
    var first = Action("CharacterInputs/Fire1").bindings.ToArray();
    Assert.Contains(first, b => b.name == SecondaryBindingPlanner.Marker && b.path == "");
    Assert.Contains(first, b => b.name == SecondaryBindingPlanner.ControllerMarker && b.path == "" && b.groups == "Gamepad");
    var ids = Slots();
    Restart();
    Assert.Equal(ids, Slots());
  }
}
}
