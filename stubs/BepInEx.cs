// Stand-in for BepInEx, the plug-in loader, and for the one HarmonyX member the plug-in calls: only what SharedStorageLedger uses.
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
namespace BepInEx{
 [AttributeUsage(AttributeTargets.Class)]public sealed class BepInPlugin:Attribute{public readonly string Name;public BepInPlugin(string guid,string name,string version){Name=name;}}
 public abstract class BaseUnityPlugin:MonoBehaviour{protected ManualLogSource Logger{get;}protected BaseUnityPlugin(){Logger=new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);}}
 /// <summary>
 /// ConfigPath follows the working directory here; BepInEx roots it at the game folder instead.
 /// </summary>
 public static class Paths{public static string ConfigPath{get{return Path.Combine(Directory.GetCurrentDirectory(),"BepInEx","config");}}}
 public sealed class ManualLogSource{
  readonly string source;public ManualLogSource(string source){this.source=source;}
  public void LogInfo(object data){Console.WriteLine("[Info   :"+source+"] "+data);}
  public void LogWarning(object data){Console.WriteLine("[Warning:"+source+"] "+data);}
 }
}
namespace HarmonyLib{public static class HarmonyX{public static void UnpatchSelf(this Harmony harmony){harmony.UnpatchAll(harmony.Id);}}}
