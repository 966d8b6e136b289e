/*
 * Plans extra, empty binding slots and returns only the new definitions. Plan adds one empty
 * keyboard/mouse slot per group with fewer than two editable bindings. Editable excludes
 * controller markers, composite parents, paths that IsMouseKeyboardPath rejects, and pointer
 * position or delta. PlanController adds a single empty controller slot, or a fresh empty pair
 * when the action has none. New IDs come from BindingIdentity.StableToken of a prefixed source ID,
 * cut to 32 characters and formatted as a dashed Guid.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrisaDex.Rebind {
/// <summary>
/// Flat binding record; a Composite parent is followed by its Part entries.
/// </summary>
internal sealed class BindingDefinition {
  internal string Id, Name, Path, Groups, Processors, Interactions;
  internal bool Composite, Part;
  /// <summary>
  /// Shallow copy; all fields are strings or bools.
  /// </summary>
  internal BindingDefinition Copy() => (BindingDefinition)MemberwiseClone();
}

/// <summary>Pure conventions for adding one empty/editable slot per primary slot.</summary>
internal static class SecondaryBindingPlanner {
  internal const string ControllerPrimaryMarker = "FATE.Rebind.Controller.Primary";
  internal const string ControllerMarker = "FATE.Rebind.Controller.Secondary";
  internal const string Marker = "FATE.Rebind.Secondary";
  internal static bool ControllerMarkerName(string name) => name == ControllerMarker || name == ControllerPrimaryMarker;

  /// <summary>Duplicate the one editable controller slot; otherwise make an explicitly empty pair.</summary>
  internal static BindingDefinition[] PlanController(BindingDefinition[] original, string actionId = null, bool createEmptyButtons = false) {
    // Counts plain slots that use the generic gamepad prefix or already carry a controller marker
    // name.
    var existing = original.Where(b => !b.Composite && !b.Part && ((b.Path ?? "").StartsWith("<Gamepad>/", StringComparison.OrdinalIgnoreCase) ||
      ControllerMarkerName(b.Name))).ToArray();
    if (existing.Length == 0 && createEmptyButtons && !string.IsNullOrEmpty(actionId))
      return new[] {
        new BindingDefinition { Id = new Guid(BindingIdentity.StableToken("controller-primary:" + actionId).Substring(0, 32)).ToString("D"),
          Name = ControllerPrimaryMarker, Path = "", Groups = "Gamepad" },
        new BindingDefinition { Id = new Guid(BindingIdentity.StableToken("controller-secondary:" + actionId).Substring(0, 32)).ToString("D"),
          Name = ControllerMarker, Path = "", Groups = "Gamepad" }
      };
    // With no slots (and no empty pair requested) or with several, nothing is added.
    if (existing.Length != 1) return Array.Empty<BindingDefinition>();
    var result = existing[0].Copy();
    result.Id = new Guid(BindingIdentity.StableToken("controller-secondary:" + result.Id).Substring(0, 32)).ToString("D");
    // The copy keeps its groups, processors and interactions but gets an empty path.
    result.Name = ControllerMarker; result.Path = "";
    return new[] { result };
  }

  internal static string Id(string original) => new Guid(BindingIdentity.StableToken("secondary:" + original).Substring(0, 32)).ToString("D");
  /// <summary>
  /// Parts group by their name, such as "up"; every plain binding shares the empty group.
  /// </summary>
  internal static string Group(BindingDefinition b) => b.Part ? b.Name ?? "" : "";

  /// <summary>Single concrete keyboard/mouse slots and individually editable composite parts.</summary>
  internal static bool Editable(BindingDefinition b)
    => !ControllerMarkerName(b.Name) && !b.Composite && BindingPresentation.IsMouseKeyboardPath(b.Path) &&
      !(b.Path ?? "").EndsWith("/position", StringComparison.OrdinalIgnoreCase) &&
      !(b.Path ?? "").EndsWith("/delta", StringComparison.OrdinalIgnoreCase);

  /// <summary>Return duplicates only; original composite parents and part bindings stay unchanged.</summary>
  internal static BindingDefinition[] Plan(BindingDefinition[] original) {
    var result = new List<BindingDefinition>();
    var addedComposite = new HashSet<int>();
    var counts = original.Where(Editable).GroupBy(Group).ToDictionary(g => g.Key, g => g.Count());
    for (int i = 0; i < original.Length; i++) {
      var b = original[i];
      // One Space binding gives counts {"": 1}, so a copy is added and the count reaches 2; Space
      // plus Enter already has 2 and gets nothing.
      if (!Editable(b) || counts[Group(b)] >= 2) continue;
      if (!b.Part) {
        var copy = b.Copy(); copy.Id = Id(b.Id); copy.Name = Marker; copy.Path = "";
        result.Add(copy); counts[Group(b)]++;
        continue;
      }
      // A part belongs to the nearest earlier composite parent; addedComposite keeps each parent
      // from being copied twice.
      int parent = i - 1; while (parent >= 0 && !original[parent].Composite) parent--;
      if (parent < 0 || !addedComposite.Add(parent)) continue;
      var composite = original[parent].Copy(); composite.Id = Id(composite.Id); composite.Name = Marker;
      result.Add(composite);
      for (int j = parent + 1; j < original.Length && original[j].Part; j++) {
        // Every following part is copied, including non-editable ones whose groups may be absent
        // from counts, hence the ContainsKey check.
        var part = original[j].Copy(); part.Id = Id(part.Id); part.Path = "";
        result.Add(part);
        if (counts.ContainsKey(Group(part))) counts[Group(part)]++;
      }
    }
    return result.ToArray();
  }
}
}
