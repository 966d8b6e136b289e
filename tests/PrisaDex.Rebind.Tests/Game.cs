using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrisaDex.Rebind.Tests {
/// <summary>Each test starts the game with the plugin in a fresh config folder and quits it at the end.</summary>
public abstract class Game : IDisposable {
  protected readonly string Config = Path.Combine(Path.GetTempPath(), "rebind-tests-" + Guid.NewGuid().ToString("N"));
  protected string BindingsFile => Path.Combine(Config, "PrisaDex.Rebind", "bindings.xml");
  protected Game() { Paths.ConfigPath = Config; Host.Start(); Host.Frames(2); }
  public void Dispose() { Engine.Quit(); if (Directory.Exists(Config)) Directory.Delete(Config, true); }
  protected static void Restart() { Engine.Quit(); Host.Start(); Host.Frames(2); }
  protected static void Run(params string[] lines) { foreach (var line in lines) Host.Run(line); }
  protected static InputAction Action(string path) =>
    Resources.FindObjectsOfTypeAll<InputActionAsset>().Single(a => a.name == "ProdigyControls").FindAction(path);
  /// <summary>Pause menu, then Settings: the Controls page opens.</summary>
  protected static void OpenPage() => Run("tap <Keyboard>/escape", "click Settings", "frames 2");
  protected static string Line(string label) => Host.Show().Split('\n').FirstOrDefault(l => l.StartsWith(label + "  "));
}
}
