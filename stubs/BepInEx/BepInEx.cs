// Stand-in for the BepInEx mod loader: plugin attribute and base class, logging, paths and the chainloader.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute {
  public string GUID { get; }
  public string Name { get; }
  public string Version { get; }
  public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
}
public abstract class BaseUnityPlugin : MonoBehaviour {
  protected ManualLogSource Logger { get; }
  protected BaseUnityPlugin() { Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name); }
}
public static class Paths {
  /// <summary>BepInEx/config under the working folder, as in a game folder; the host may point it elsewhere.</summary>
  public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
}
}

namespace BepInEx.Logging {
public class ManualLogSource {
  readonly string source;
  public ManualLogSource(string source) { this.source = source; }
  void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{source}] {data}");
  public void LogInfo(object data) => Log("Info", data);
  public void LogWarning(object data) => Log("Warning", data);
  public void LogError(object data) => Log("Error", data);
}
}

namespace BepInEx.Bootstrap {
public static class Chainloader {
  /// <summary>Makes one manager object kept across loads and adds each [BepInPlugin] class found in the assemblies.</summary>
  public static void Start(params Assembly[] assemblies) {
    var manager = new GameObject("BepInEx_Manager");
    UnityEngine.Object.DontDestroyOnLoad(manager);
    foreach (var type in assemblies.SelectMany(a => a.GetTypes()).Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)) {
      var info = type.GetCustomAttribute<BepInPlugin>();
      Console.WriteLine($"[Info   :   BepInEx] Loading [{info.Name} {info.Version}]");
      manager.AddComponent(type);
    }
  }
}
}

namespace HarmonyLib {
/// <summary>HarmonyX's UnpatchSelf, handed on to Lib.Harmony.</summary>
public static class HarmonyXExtensions {
  public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
}
