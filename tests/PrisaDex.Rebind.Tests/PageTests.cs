/*
 * Tests what the controls page lists: the section headings, the layout of a row, the search filter
 * and scrolling with the wheel.
 */
using System.Linq;
using Xunit;

namespace PrisaDex.Rebind.Tests {
public class PageTests : Game {
  [Fact]
  public void TheControlsPageListsTheGameActionsBySectionAndSearchNarrowsThem() {
    OpenPage();
    var page = Host.Show();
    foreach (var section in new[] { "Camera options", "Camera", "Movement", "Combat & spells", "Items & interaction", "Menus & interface", "Party & pet" })
      Assert.Contains("\n" + section + "\n", page);
    Assert.Contains("Use scroll wheel for zoom  [x]", page);
    Assert.Contains("Attack / interact  [Left Button]  [x]  [Unbound]  [x] (disabled)  [Reset]", page);
    // The native rows are hidden under the editor.
    Assert.DoesNotContain("WASD", page);
    Run("type hotbar", "frames 2");
    // Row names are taken up to the first double space of each line that ends in [Reset].
    var rows = Host.Show().Split('\n').Where(l => l.EndsWith("[Reset]")).Select(l => l.Substring(0, l.IndexOf("  ")));
    Assert.Equal(new[] { "Hotbar 1", "Hotbar 2", "Hotbar 3", "Hotbar 4" }, rows);
  }

  [Fact]
  public void TheWheelScrollsTheListOneNotchAtATime() {
    OpenPage();
    Run("scroll -3");
    Assert.Contains("(scrolled 60 of", Host.Show());
    Run("scroll 5");
    // Five notches up from 60 stop at 0 rather than scrolling past the top.
    Assert.Contains("(scrolled 0 of", Host.Show());
  }
}
}
