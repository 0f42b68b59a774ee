// Stand-in for Valheim's networking, inventory and chest classes: only what SharedStorageLedger and the host in stubs/Host use.
// Server and clients talk over UDP on the loopback address; a client learns the server's uid from its answer.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
public sealed class ZNet{
 public static ZNet instance;
 readonly UdpClient udp;readonly IPEndPoint server;readonly string host;readonly long world,uid=Random.Shared.NextInt64(1,long.MaxValue);readonly List<ZNetPeer> peers=new List<ZNetPeer>();
 public ZNet(int port,long world){udp=new UdpClient(new IPEndPoint(IPAddress.Loopback,port));this.world=world;host="";}
 public ZNet(int port,string host){udp=new UdpClient(new IPEndPoint(IPAddress.Loopback,0));server=new IPEndPoint(IPAddress.Loopback,port);this.host=host;}
 public bool IsServer(){return server==null;}
 public long GetWorldUID(){return world;}
 public ZNetPeer GetServerPeer(){return server!=null&&peers.Count>0?peers[0]:null;}
 public ZNetPeer GetPeer(long uid){return peers.Find(peer=>peer.m_uid==uid);}
 internal void Send(long target,string body){ZNetPeer peer=GetPeer(target);if(peer!=null)Send(peer.end,body);}
 void Send(IPEndPoint to,string body){byte[] bytes=Encoding.UTF8.GetBytes(uid+"\t"+host+"\t"+body);udp.Send(bytes,bytes.Length,to);}
 internal List<string[]> Receive(){
  var result=new List<string[]>();if(server!=null&&peers.Count==0)Send(server,"\t");
  while(udp.Available>0){IPEndPoint from=null;string[] fields=Encoding.UTF8.GetString(udp.Receive(ref from)).Split('\t',4);long sender=long.Parse(fields[0]);
   if(GetPeer(sender)==null){peers.Add(new ZNetPeer{m_uid=sender,m_socket=new ZSteamSocket(fields[1]),end=from});if(server==null)Send(from,"\t");}
   if(fields[2]!="")result.Add(fields);}
  return result;
 }
}
public sealed class ZNetPeer{public long m_uid;public ZSteamSocket m_socket;internal IPEndPoint end;}
public sealed class ZSteamSocket{readonly string host;public ZSteamSocket(string host){this.host=host;}public string GetHostName(){return host;}}
public sealed class ZRoutedRpc{
 public static ZRoutedRpc instance;
 readonly ZNet net;readonly Dictionary<string,Action<long,string>> handlers=new Dictionary<string,Action<long,string>>();
 public ZRoutedRpc(ZNet net){this.net=net;}
 public void Register<T>(string name,Action<long,T> handler){handlers[name]=(sender,text)=>handler(sender,(T)(object)text);}
 /// <summary>
 /// Only the first parameter is sent, and a target uid that is not a known peer drops the call.
 /// Valheim's routed RPCs carry every parameter and can be broadcast to all peers.
 /// </summary>
 public void InvokeRoutedRPC(long target,string name,params object[] parameters){net.Send(target,name+"\t"+parameters[0]);}
 public void Deliver(){foreach(string[] fields in net.Receive())if(handlers.TryGetValue(fields[2],out Action<long,string> handler))handler(long.Parse(fields[0]),fields[3]);}
}
public class ItemDrop{public sealed class ItemData{public GameObject m_dropPrefab;public int m_stack;}}
public sealed class Inventory{
 readonly List<ItemDrop.ItemData> items=new List<ItemDrop.ItemData>();
 public List<ItemDrop.ItemData> GetAllItems(){return items;}
 public ItemDrop.ItemData GetItem(string name){return items.Find(item=>item.m_dropPrefab.name==name);}
 /// <summary>
 /// Items of one name merge into a single stack with no limit here. Valheim's inventory has a fixed
 /// grid and a stack limit for each item.
 /// </summary>
 public void AddItem(string name,int stack){ItemDrop.ItemData item=GetItem(name);if(item==null)items.Add(item=new ItemDrop.ItemData{m_dropPrefab=new GameObject(name)});item.m_stack+=stack;}
 internal bool MoveTo(ItemDrop.ItemData item,Inventory to){if(!items.Remove(item))return false;to.AddItem(item.m_dropPrefab.name,item.m_stack);return true;}
}
public class Player:MonoBehaviour{public static Player m_localPlayer;readonly Inventory inventory=new Inventory();public Inventory GetInventory(){return inventory;}}
public class Container:MonoBehaviour{
 readonly Inventory inventory=new Inventory();
 public Inventory GetInventory(){return inventory;}
 [MethodImpl(MethodImplOptions.NoInlining)]public void RPC_TakeAllResponse(long uid,bool granted){if(granted)foreach(ItemDrop.ItemData item in inventory.GetAllItems().ToArray())inventory.MoveTo(item,Player.m_localPlayer.GetInventory());}
 [MethodImpl(MethodImplOptions.NoInlining)]public void RPC_StackResponse(long uid,bool granted){Inventory bag=Player.m_localPlayer.GetInventory();if(granted)foreach(ItemDrop.ItemData item in bag.GetAllItems().ToArray())if(inventory.GetItem(item.m_dropPrefab.name)!=null)bag.MoveTo(item,inventory);}
}
public class InventoryGui:MonoBehaviour{
 public Container m_currentContainer;
 [MethodImpl(MethodImplOptions.NoInlining)]public void OnSelectedItem(ItemDrop.ItemData item){Inventory bag=Player.m_localPlayer.GetInventory(),chest=m_currentContainer.GetInventory();if(!bag.MoveTo(item,chest))chest.MoveTo(item,bag);}
 /// <summary>
 /// The item only leaves the chest's list and nothing is spawned. In Valheim, dropping outside the
 /// window puts the item on the ground.
 /// </summary>
 [MethodImpl(MethodImplOptions.NoInlining)]public void OnDropOutside(ItemDrop.ItemData item){m_currentContainer.GetInventory().GetAllItems().Remove(item);}
}
public class TombStone:MonoBehaviour{}
public class ZNetView:MonoBehaviour{public ZDO m_zdo;public ZDO GetZDO(){return m_zdo;}}
public sealed class ZDO{public ZDOID m_uid;}
public struct ZDOID{public long UserID;public uint ID;public override string ToString(){return UserID+":"+ID;}}
