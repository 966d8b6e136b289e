/*
 * Whitelist of game actions keyed by map name and compared case-sensitively; maps other than
 * CharacterInputs, Persistent and Menu allow nothing.
 */
using System;
using System.Collections.Generic;

namespace PrisaDex.Rebind {
internal static class VanillaBindingPolicy {
  /// <summary>
  /// Includes the camera actions that ControllerBindingRules.NativeButtonAction filters back out.
  /// </summary>
  private static readonly HashSet<string> Character = new HashSet<string>(StringComparer.Ordinal) {
    "Fire1", "Fire2", "Interact", "Rage", "CycleWeapon", "Stationary", "Map", "HotbarOne", "HotbarTwo",
    "HotbarThree", "HotbarFour", "ToggleRun", "ToggleItems", "SpellWheel", "PetAndAllyFocus", "CameraZoom",
    "CameraRotate", "SpellSlot1", "SpellSlot2", "SpellSlot3", "SpellSlot4", "SpellSlot5", "SpellSlot6"
  };
  private static readonly HashSet<string> Persistent = new HashSet<string>(StringComparer.Ordinal) {
    "AltInteract", "Skills", "Spellbook", "Quest", "Inventory", "Menu"
  };
  /// <summary>
  /// Menu has no set; only its three sorting and locking actions pass.
  /// </summary>
  internal static bool Allows(string map, string action) => map == "CharacterInputs" ? Character.Contains(action) :
    map == "Persistent" ? Persistent.Contains(action) : map == "Menu" && (action == "SortInventory" || action == "QuickMoveItems" || action == "LockItems");
}
}
