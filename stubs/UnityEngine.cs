// Stand-in for the Unity engine: only the members SharedStorageLedger and the host in stubs/Host use.
using System.Collections.Generic;
using System.Reflection;
namespace UnityEngine{
 public class Object{public string name;}
 public sealed class GameObject:Object{
  readonly List<Component> components=new List<Component>();public GameObject parent;
  public GameObject(string name,GameObject parent=null){this.name=name;this.parent=parent;}
  public T AddComponent<T>() where T:Component,new(){T component=new T{gameObject=this,name=name};components.Add(component);component.Call("Awake");return component;}
  public T GetComponent<T>(){foreach(Component component in components)if(component is T found)return found;return default;}
  /// <summary>
  /// Components lacking the method are skipped silently, unlike Unity's SendMessage, which by
  /// default logs an error when nothing receives it.
  /// </summary>
  public void SendMessage(string method){foreach(Component component in components.ToArray())component.Call(method);}
 }
 public class Component:Object{
  public GameObject gameObject;
  public T GetComponent<T>(){return gameObject.GetComponent<T>();}
  public T GetComponentInParent<T>(){for(GameObject owner=gameObject;owner!=null;owner=owner.parent){T found=owner.GetComponent<T>();if(found!=null)return found;}return default;}
  internal void Call(string method){GetType().GetMethod(method,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic)?.Invoke(this,null);}
 }
 public class MonoBehaviour:Component{}
 public static class Time{public static float unscaledTime;}
}
