/*
 * Records how item counts in a container change when the local player moves items, and queues each
 * change on the client as a tab-separated event. The client sends these events to the server over
 * routed RPCs until the server acknowledges them. Update runs every two seconds and drives the
 * handshake. The client sends Hello, the server answers Welcome with the world id, and the client
 * loads that world's pending file and starts sending events. The server checks each event, limits
 * how fast a sender may send, appends the event with the sender's id to a journal, then sends Ack
 * back so the client can drop it.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;

[BepInPlugin("local.chipmunks.storage.ledger","Chipmunks Shared Storage","0.1.0")]
public sealed class SharedStorageLedger:BaseUnityPlugin{
 /// <summary>
 /// Both sides must register identical names, so changing one breaks the protocol for mixed
 /// versions.
 /// </summary>
 const string Hello="ChipmunksLedgerHello1",Welcome="ChipmunksLedgerWelcome1",Event="ChipmunksLedgerEvent1",Ack="ChipmunksLedgerAck1";
 /// <summary>
 /// serverPeer 0 means no server has been seen yet; dirty marks the pending list as changed since
 /// it was last saved.
 /// </summary>
 static SharedStorageLedger self;Harmony patches;ZRoutedRpc registered;float nextTick,nextHello,nextWarning;long serverPeer;bool ready,serverReady,dirty;
 LedgerJournal journal;static int depth;string world="",pendingPath="",journalPath="";
 /// <summary>
 /// A key in helloTimes also admits that sender to OnEvent; rateStart and rateCount hold a
 /// per-sender 60-second window.
 /// </summary>
 readonly List<string> pending=new List<string>();readonly Dictionary<long,float> helloTimes=new Dictionary<long,float>(),rateStart=new Dictionary<long,float>();readonly Dictionary<long,int> rateCount=new Dictionary<long,int>();
 readonly string directory=Path.Combine(Paths.ConfigPath,"ChipmunksSharedStorage");
 void Awake(){self=this;Directory.CreateDirectory(directory);
 patches=new Harmony("local.chipmunks.storage.ledger");patches.PatchAll(typeof(SharedStorageLedger).Assembly);Logger.LogInfo("Shared storage hooks installed; waiting for server connection");}
 /// <summary>
 /// Writes out any unsaved queue before the patches are removed.
 /// </summary>
 void OnDestroy(){try{if(dirty&&pendingPath!="")SavePending();}catch(Exception ex){Fail(ex);}if(patches!=null)patches.UnpatchSelf();self=null;}
 bool IsServer{get{return ZNet.instance!=null&&ZNet.instance.IsServer();}}
 /// <summary>
 /// At most one warning every 30 seconds; failures in between are dropped silently.
 /// </summary>
 void Fail(Exception ex){if(Time.unscaledTime<nextWarning)return;nextWarning=Time.unscaledTime+30;Logger.LogWarning("Shared storage telemetry: "+ex.GetType().Name+": "+ex.Message);}
 void Update(){if(Time.unscaledTime<nextTick)return;nextTick=Time.unscaledTime+2;try{
  if(dirty&&pendingPath!="")SavePending();
  ZRoutedRpc rpc=ZRoutedRpc.instance;if(rpc==null||ZNet.instance==null){ready=false;return;}
  // A new RPC instance means a new session, so handlers are registered on it and all session state
  // is reset.
  if(!ReferenceEquals(registered,rpc)){registered=rpc;ready=false;serverReady=false;serverPeer=0;world="";nextHello=0;journal=null;helloTimes.Clear();rateStart.Clear();rateCount.Clear();rpc.Register<string>(Hello,OnHello);rpc.Register<string>(Welcome,OnWelcome);rpc.Register<string>(Event,OnEvent);rpc.Register<string>(Ack,OnAck);}
  // serverReady is only set once the journal opens, so OpenJournal is retried each tick; after a
  // server exception the next tick is pushed back 60 seconds.
  if(IsServer){if(!serverReady)OpenJournal();return;}
  ZNetPeer peer=ZNet.instance.GetServerPeer();if(peer==null||peer.m_uid==0||Player.m_localPlayer==null){ready=false;return;}
  // A different server peer forces a fresh handshake, and clearing world makes the next Welcome
  // reload the pending file.
  if(peer.m_uid!=serverPeer){serverPeer=peer.m_uid;ready=false;world="";nextHello=0;}
  if(Time.unscaledTime>=nextHello){nextHello=Time.unscaledTime+60;rpc.InvokeRoutedRPC(serverPeer,Hello,"0.1.0");}
  // Up to 20 events are resent every tick until acknowledged; the journal's duplicate check stops
  // a resend from adding a second row.
  if(ready)for(int i=0;i<Math.Min(20,pending.Count);i++)rpc.InvokeRoutedRPC(serverPeer,Event,pending[i]);
 }catch(Exception ex){if(IsServer)nextTick=Time.unscaledTime+60;Fail(ex);}}
 void OpenJournal(){
  journalPath=Path.Combine(directory,"events.tsv");journal=new LedgerJournal(journalPath);
  serverReady=true;Logger.LogInfo("CHIPMUNKS_LEDGER_READY\t0.1.0\t"+ZNet.instance.GetWorldUID());
 }
 /// <summary>
 /// Returns null when the peer or socket is missing or the host name lacks the 17-digit form;
 /// callers then ignore the message.
 /// </summary>
 string Steam(long sender){ZNetPeer peer=ZNet.instance.GetPeer(sender);return peer!=null&&peer.m_socket!=null?SteamIdentity.Extract(peer.m_socket.GetHostName()):null;}
 void OnHello(long sender,string version){try{
  if(!IsServer||!serverReady||version!="0.1.0")return;string sid=Steam(sender);if(sid==null)return;float previous;
  // Sends at most one Welcome per sender every 20 seconds, and stores the time that admits the
  // sender to events.
  if(helloTimes.TryGetValue(sender,out previous)&&Time.unscaledTime-previous<20)return;helloTimes[sender]=Time.unscaledTime;ZRoutedRpc.instance.InvokeRoutedRPC(sender,Welcome,ZNet.instance.GetWorldUID().ToString());Logger.LogInfo("CHIPMUNKS_LEDGER_CLIENT\t"+sid+"\t0.1.0");
 }catch(Exception ex){Fail(ex);}}
 void OnWelcome(long sender,string worldId){
  // A repeated Welcome for the same world only sets ready and keeps the queue held in memory.
  try{if(IsServer||sender!=serverPeer||!long.TryParse(worldId,out _))return;if(world!=worldId){
  string pendingFile=Path.Combine(directory,"pending-"+worldId+".tsv");var items=new List<string>();
  // An oversized file, a bad row or too many rows throws, which leaves ready false and keeps the
  // file on disk.
  if(File.Exists(pendingFile)){if(new FileInfo(pendingFile).Length>4194304)throw new IOException("Pending ledger too large");foreach(string row in File.ReadAllLines(pendingFile)){if(!LedgerProtocol.Valid(row))throw new IOException("Invalid pending ledger; preserve for diagnosis");if(items.Count>=LedgerProtocol.MaxPending)throw new IOException("Pending queue exceeds limit");items.Add(row);}}
  pending.Clear();pending.AddRange(items);pendingPath=pendingFile;world=worldId;Logger.LogInfo("Shared storage connected; pending events="+pending.Count);}ready=true;}
  catch(Exception ex){ready=false;Fail(ex);}
 }
 void OnEvent(long sender,string text){try{
  if(!IsServer||!serverReady||!LedgerProtocol.Valid(text)||!helloTimes.ContainsKey(sender))return;
  string sid=Steam(sender);if(sid==null)return;
  // This is a fixed window opened by the first event: an event at 100s opens a window that runs
  // until 160s.
  float windowStart;if(!rateStart.TryGetValue(sender,out windowStart)||Time.unscaledTime-windowStart>=60){rateStart[sender]=Time.unscaledTime;rateCount[sender]=0;}
  // Events past 1200 in a window get no Ack, so the client resends them in a later window.
  if(++rateCount[sender]>1200)return;
  string[] fields=text.Split('\t');long stamp=long.Parse(fields[1]);
  // Timestamps more than 300 seconds ahead of the server clock get no Ack; past timestamps are
  // accepted.
  if(stamp>LedgerProtocol.Now()+300)return;
  // The Ack is sent even when Append reports a duplicate, so the client stops resending it.
  journal.Append(ZNet.instance.GetWorldUID(),sid,text);ZRoutedRpc.instance.InvokeRoutedRPC(sender,Ack,fields[0]);
 }catch(Exception ex){Fail(ex);}}
 /// <summary>
 /// Writing to a temporary file and then replacing means the pending file holds either the whole
 /// old list or the whole new one.
 /// </summary>
 void SavePending(){string tmp=pendingPath+".tmp";File.WriteAllLines(tmp,pending.ToArray());if(File.Exists(pendingPath))File.Replace(tmp,pendingPath,null);else File.Move(tmp,pendingPath);dirty=false;}
 void OnAck(long sender,string id){
  // Only the first row with the acknowledged id is removed.
  if(IsServer||!ready||sender!=serverPeer||!LedgerProtocol.Id.IsMatch(id??""))return;int index=pending.FindIndex(row=>row.StartsWith(id+"\t",StringComparison.Ordinal));if(index<0)return;pending.RemoveAt(index);dirty=true;
 }
 void Record(Scope scope){
  int before=pending.Count;
  // For example, 10 Wood before and 4 after gives one event with a delta of -6; unchanged items
  // give 0 and are skipped.
  foreach(KeyValuePair<string,int> pair in LedgerProtocol.Difference(scope.before,Count(scope.container.GetInventory()))){
   if(pair.Value==0||!LedgerProtocol.Item.IsMatch(pair.Key))continue;
   if(pending.Count>=LedgerProtocol.MaxPending)throw new IOException("Pending queue full; collection incomplete");pending.Add(LedgerProtocol.Encode(Guid.NewGuid().ToString("N"),LedgerProtocol.Now(),scope.id,pair.Key,pair.Value));
  }
  if(pending.Count!=before)SavePending();
 }
 static Dictionary<string,int> Count(Inventory inventory){
  // Stacks are summed per prefab name with "(Clone)" removed; items with no prefab or a stack of
  // zero or less are skipped.
  var result=new Dictionary<string,int>();foreach(ItemDrop.ItemData item in inventory.GetAllItems()){if(item.m_dropPrefab==null||item.m_stack<=0)continue;string name=item.m_dropPrefab.name.Replace("(Clone)","");int current;result.TryGetValue(name,out current);result[name]=current+item.m_stack;}return result;
 }
 static Scope Begin(Container container){
  // depth must be 0, so only the outermost patched call records; tombstone containers and
  // containers without a network object are skipped.
  if(self==null||self.IsServer||!self.ready||Player.m_localPlayer==null||container==null||depth!=0||container.GetComponent<TombStone>()!=null||container.GetComponentInParent<TombStone>()!=null)return null;ZNetView view=container.GetComponent<ZNetView>();if(view==null||view.GetZDO()==null)return null;Scope scope=new Scope{container=container,id=view.GetZDO().m_uid.ToString(),before=Count(container.GetInventory())};if(!LedgerProtocol.ContainerId.IsMatch(scope.id))return null;depth++;return scope;
 }
 sealed class Scope{public Container container;public string id;public Dictionary<string,int> before;}
 [HarmonyPatch]static class Transfers{
  static IEnumerable<MethodBase> TargetMethods(){foreach(string name in new[]{"OnSelectedItem","OnDropOutside"})yield return AccessTools.Method(typeof(InventoryGui),name);foreach(string name in new[]{"RPC_TakeAllResponse","RPC_StackResponse"})yield return AccessTools.Method(typeof(Container),name);}    
  /// <summary>
  /// The InventoryGui methods are not called on a Container, so the container is read from the
  /// GUI's m_currentContainer field; a null there gives no scope.
  /// </summary>
  [HarmonyPrefix]static void Prefix(object __instance,out Scope __state){__state=null;try{Container container=__instance as Container;if(container==null)container=AccessTools.Field(typeof(InventoryGui),"m_currentContainer").GetValue(__instance) as Container;__state=Begin(container);}catch(Exception ex){if(self!=null)self.Fail(ex);}}
  /// <summary>
  /// The finalizer runs even when the patched method throws; depth is decremented only when Begin
  /// returned a scope and so incremented it.
  /// </summary>
  [HarmonyFinalizer]static void Finalizer(Scope __state){if(__state==null)return;try{self.Record(__state);}catch(Exception ex){if(self!=null)self.Fail(ex);}finally{depth--;}}
 }
}

public static class LedgerProtocol{
 public const int MaxPending=10000;
 public static readonly Regex Item=new Regex(@"\A[A-Za-z0-9_]{1,100}\z"),Id=new Regex(@"\A[a-f0-9]{32}\z"),ContainerId=new Regex(@"\A-?[0-9]{1,20}:[0-9]{1,20}\z");
 /// <summary>
 /// Whole seconds since the Unix epoch in UTC.
 /// </summary>
 public static long Now(){return (long)(DateTime.UtcNow-new DateTime(1970,1,1)).TotalSeconds;}
 /// <summary>
 /// Invariant culture keeps the numbers free of culture-specific formatting so that Valid can parse
 /// them back.
 /// </summary>
 public static string Encode(string id,long stamp,string container,string item,int delta){return id+"\t"+stamp.ToString(System.Globalization.CultureInfo.InvariantCulture)+"\t"+container+"\t"+item+"\t"+delta.ToString(System.Globalization.CultureInfo.InvariantCulture);}
 public static bool Valid(string text){
  if(text==null||text.Length>256)return false;string[] fields=text.Split('\t');long stamp;int delta;
  // Requires exactly five fields; the delta must be non-zero and within ±10,000,000.
  return fields.Length==5&&Id.IsMatch(fields[0])&&long.TryParse(fields[1],out stamp)&&stamp>0&&ContainerId.IsMatch(fields[2])&&Item.IsMatch(fields[3])&&int.TryParse(fields[4],out delta)&&delta!=0&&delta>=-10000000&&delta<=10000000;
 }
 public static Dictionary<string,int> Difference(Dictionary<string,int> before,Dictionary<string,int> after){
  // Before {Wood:10} and after {Wood:4, Stone:2} give {Wood:-6, Stone:2}.
  var result=new Dictionary<string,int>();foreach(string name in before.Keys)result[name]=-before[name];foreach(string name in after.Keys){int current;result.TryGetValue(name,out current);result[name]=current+after[name];}return result;
 }
}
public sealed class LedgerJournal{
 const int MaxBytes=64*1024*1024;
 readonly string path;readonly HashSet<string> seen=new HashSet<string>();
 static bool ValidSid(string value){return Regex.IsMatch(value,@"\A[0-9]{17}\z");}
 public LedgerJournal(string path){this.path=path;if(!File.Exists(path))File.WriteAllText(path,"");if(new FileInfo(path).Length>MaxBytes)throw new IOException("Ledger exceeds 64 MiB; archive before continuing");
  // If the last byte is not a newline, the whole file is copied to a .partial file and then cut
  // back to just after its last newline: "a\nbc" becomes "a\n", and a file with no newline becomes
  // empty.
  using(var file=new FileStream(path,FileMode.Open,FileAccess.ReadWrite,FileShare.Read)){long length=file.Length;if(length>0){file.Position=length-1;if(file.ReadByte()!='\n'){using(var copy=new FileStream(path+".partial-"+DateTime.UtcNow.Ticks,FileMode.CreateNew)){file.Position=0;file.CopyTo(copy);}while(length>0){file.Position=--length;if(file.ReadByte()=='\n'){length++;break;}}file.SetLength(length);file.Flush(true);}}}
  // Each row holds the world, the sender id and the five event fields; any bad row aborts the
  // constructor, so the server never becomes ready.
  foreach(string row in File.ReadLines(path)){string[] fields=row.Split('\t');long world;if(fields.Length!=7||!long.TryParse(fields[0],out world)||!ValidSid(fields[1])||!LedgerProtocol.Valid(String.Join("\t",fields,2,5)))throw new IOException("Invalid journal row; preserve for diagnosis");seen.Add(fields[0]+":"+fields[1]+":"+fields[2]);}
 }
 public bool Append(long world,string sid,string text){
  // The key is world:sender:eventId, so the same event id from a different sender is stored
  // separately.
  if(!ValidSid(sid)||!LedgerProtocol.Valid(text))throw new ArgumentException("Invalid ledger event");string key=world+":"+sid+":"+text.Split('\t')[0];if(seen.Contains(key))return false;var bytes=System.Text.Encoding.UTF8.GetBytes(world+"\t"+sid+"\t"+text+"\n");
  // The size cap is checked on every append, and the key is marked as seen only after the flushed
  // write succeeds.
  using(var file=new FileStream(path,FileMode.Append,FileAccess.Write,FileShare.Read)){if(file.Length+bytes.Length>MaxBytes)throw new IOException("Ledger full; events retained on client");file.Write(bytes,0,bytes.Length);file.Flush(true);}seen.Add(key);return true;
 }
}
/// <summary>
/// Accepts an optional prefix followed by exactly 17 digits, and returns just the digits.
/// </summary>
static class SteamIdentity{static readonly Regex HostId=new Regex(@"^(?:Steam_)?(\d{17})$",RegexOptions.ECMAScript);internal static string Extract(string host){Match match=HostId.Match(host??"");return match.Success?match.Groups[1].Value:null;}}
