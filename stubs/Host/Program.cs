// Stand-in for BepInEx's loader and Valheim's frame loop: loads SharedStorageLedger into a dedicated server, or into a client whose player stands at one open chest.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine;
if(args.Length!=3||args[0]!="server"&&args[0]!="client"){Console.Error.WriteLine("usage: server PORT WORLD | client PORT STEAMID");return 2;}
bool server=args[0]=="server";int port=int.Parse(args[1]);
ZNet.instance=server?new ZNet(port,long.Parse(args[2])):new ZNet(port,args[2]);ZRoutedRpc.instance=new ZRoutedRpc(ZNet.instance);
Container chest=null;InventoryGui gui=null;
if(!server){
 Player.m_localPlayer=new GameObject("Player").AddComponent<Player>();
 var box=new GameObject("piece_chest_wood");box.AddComponent<ZNetView>().m_zdo=new ZDO{m_uid=new ZDOID{UserID=1,ID=7}};chest=box.AddComponent<Container>();
 gui=new GameObject("InventoryGui").AddComponent<InventoryGui>();gui.m_currentContainer=chest;
}
var loader=new GameObject("BepInEx_Manager");loader.AddComponent<SharedStorageLedger>();
var input=new BlockingCollection<string>();new Thread(()=>{string line;while((line=Console.ReadLine())!=null)input.Add(line);input.CompleteAdding();}){IsBackground=true}.Start();
var clock=Stopwatch.StartNew();
while(!input.IsCompleted){
 // Unlike Unity, which calls Update on every enabled MonoBehaviour each frame, this loop sends
 // Update only to the loader object, once per pass, and the passes are paced by the 30 ms input
 // wait below.
 Time.unscaledTime=(float)clock.Elapsed.TotalSeconds;ZRoutedRpc.instance.Deliver();loader.SendMessage("Update");
 if(!input.TryTake(out string command,30))continue;string[] word=command.Split(' ',StringSplitOptions.RemoveEmptyEntries);
 if(word.Length==0)continue;if(word[0]=="quit")break;if(server)continue;
 Inventory bag=Player.m_localPlayer.GetInventory(),inside=chest.GetInventory();
 try{switch(word[0]){
  case "give":bag.AddItem(word[1],int.Parse(word[2]));break;
  case "put":gui.OnSelectedItem(bag.GetItem(word[1]));break;
  case "take":chest.RPC_TakeAllResponse(0,true);break;
  case "stack":chest.RPC_StackResponse(0,true);break;
  case "drop":gui.OnDropOutside(inside.GetItem(word[1]));break;
  default:throw new FormatException();}}
 catch(Exception ex)when(ex is FormatException||ex is IndexOutOfRangeException){Console.WriteLine("actions: give ITEM COUNT, put ITEM, take, stack, drop ITEM, quit");continue;}
 Console.WriteLine("chest: "+string.Join(", ",inside.GetAllItems().Select(item=>item.m_dropPrefab.name+" "+item.m_stack)));
}
loader.SendMessage("OnDestroy");
return 0;
