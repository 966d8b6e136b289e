/*
 * Checks that only one rebind driver exists after a scene reload, and that quitting removes its
 * patches from the game.
 */
using Cleverous.Prodigy;
using Tableflip;
using UnityEngine;
using Xunit;

namespace PrisaDex.Rebind.Tests {
public class DriverTests : Game {
  [Fact]
  public void AfterASceneLoadOneDriverRunsAndThePageOpensUnfiltered() {
    OpenPage();
    Run("type hotbar 1", "frames 2", "tap <Keyboard>/escape", "wait 0.5");
    Run("load", "frames 2", "spawn", "frames 2");
    Assert.Single(Resources.FindObjectsOfTypeAll<RebindRuntimeDriver>());
    OpenPage();
    Assert.NotNull(Line("Attack / interact"));
  }

  [Fact]
  public void AfterQuittingTheGameRunsUnpatched() {
    Engine.Quit();
    GameScene.Build();
    // Unpatched, holding W moves the zoom away from its start of -12.
    Run("press <Keyboard>/w", "frames 30");
    Assert.True(Object.FindObjectOfType<ProdigyCamera>().TargetZoom > -12);
  }
}
}
