/*
 * Integration tests load SharedStorageLedger over the stub UDP network. Extra ZRoutedRpc instances
 * play the other side, recording each message they hear in got and its sender in from. Run steps
 * frames by hand. Client sets up a fake server for world 42, a player and one open chest at ZDOID
 * -5:12, then loads the plugin as a client and welcomes it. Each test starts in a fresh temporary
 * working directory, so the config folder starts empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;
public class PluginTests:IDisposable{
 const string Sid="76561198000000001",Hello="ChipmunksLedgerHello1",Welcome="ChipmunksLedgerWelcome1",Event="ChipmunksLedgerEvent1",Ack="ChipmunksLedgerAck1";
 readonly GameObject loader=new GameObject("BepInEx_Manager");readonly List<ZRoutedRpc> others=new List<ZRoutedRpc>();readonly List<string> got=new List<string>();readonly string dir;long from;
 public PluginTests(){Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);dir=Path.Combine(Paths.ConfigPath,"ChipmunksSharedStorage");}
 public void Dispose(){loader.SendMessage("OnDestroy");}
 /// <summary>
 /// Binding port 0 lets the OS pick a free loopback port. The socket is closed and the number is
 /// returned for a ZNet to bind.
 /// </summary>
 static int Port(){using var udp=new UdpClient(new IPEndPoint(IPAddress.Loopback,0));return ((IPEndPoint)udp.Client.LocalEndPoint).Port;}
 void Load(ZNet net){ZNet.instance=net;ZRoutedRpc.instance=new ZRoutedRpc(net);loader.AddComponent<SharedStorageLedger>();}
 ZRoutedRpc Other(ZNet net){var rpc=new ZRoutedRpc(net);foreach(string name in new[]{Hello,Welcome,Event,Ack})rpc.Register<string>(name,(sender,text)=>{from=sender;got.Add(name+" "+text);});others.Add(rpc);return rpc;}
 /// <summary>
 /// The clock moves 3 seconds per frame with no real wait. The 20 ms sleeps give datagrams time to
 /// arrive before the next side reads.
 /// </summary>
 void Run(int frames=3){for(int i=0;i<frames;i++){Time.unscaledTime+=3;ZRoutedRpc.instance.Deliver();loader.SendMessage("Update");Thread.Sleep(20);others.ForEach(rpc=>rpc.Deliver());Thread.Sleep(20);}}
 InventoryGui Client(){
  int port=Port();ZRoutedRpc server=Other(new ZNet(port,42));Player.m_localPlayer=new GameObject("Player").AddComponent<Player>();
  var chest=new GameObject("piece_chest");chest.AddComponent<ZNetView>().m_zdo=new ZDO{m_uid=new ZDOID{UserID=-5,ID=12}};
  var gui=new GameObject("InventoryGui").AddComponent<InventoryGui>();gui.m_currentContainer=chest.AddComponent<Container>();
  // After the first frames, from holds the plugin's uid as the last sender the fake server heard,
  // so the Welcome naming world 42 goes back to the plugin.
  Load(new ZNet(port,Sid));Run();server.InvokeRoutedRPC(from,Welcome,"42");Run(1);return gui;
 }
 [Fact]public void LoadInstallsHooksAndUnloadRemovesThem(){
  Load(new ZNet(Port(),42));Assert.True(Directory.Exists(dir));Assert.True(Harmony.HasAnyPatches("local.chipmunks.storage.ledger"));
  loader.SendMessage("OnDestroy");Assert.False(Harmony.HasAnyPatches("local.chipmunks.storage.ledger"));
 }
 [Fact]public void ServerWelcomesSteamPeersAndJournalsEachEventOnce(){
  int port=Port();Load(new ZNet(port,42));ZNet net=new ZNet(port,Sid),stranger=new ZNet(port,"player");ZRoutedRpc client=Other(net),other=Other(stranger);Run();
  long server=net.GetServerPeer().m_uid;client.InvokeRoutedRPC(server,Hello,"0.1.0");other.InvokeRoutedRPC(server,Hello,"0.1.0");Run();
  // Only the peer whose host name is the Steam id gets a Welcome; the peer named player gets
  // nothing.
  Assert.Equal(new[]{Welcome+" 42"},got);
  string id=Guid.NewGuid().ToString("N"),row=LedgerProtocol.Encode(id,LedgerProtocol.Now(),"1:7","Wood",20);
  // The same row is sent twice, followed by a row stamped 400 s ahead. The repeat is acked again
  // but journaled once, and the future row is neither acked nor journaled.
  foreach(string text in new[]{row,row,LedgerProtocol.Encode(Guid.NewGuid().ToString("N"),LedgerProtocol.Now()+400,"1:7","Wood",1)})client.InvokeRoutedRPC(server,Event,text);Run();
  Assert.Equal(new[]{Welcome+" 42",Ack+" "+id,Ack+" "+id},got);Assert.Equal(new[]{"42\t"+Sid+"\t"+row},File.ReadAllLines(Path.Combine(dir,"events.tsv")));
 }
 [Fact]public void ClientQueuesTransfersSendsThemAndDropsAcknowledgedOnes(){
  InventoryGui gui=Client();Container chest=gui.m_currentContainer;Inventory bag=Player.m_localPlayer.GetInventory();
  // Traced, this queues +20 Wood for the put, +5 for the stacked new Wood and -25 for dropping the
  // chest's Wood. The next line queues Stone +4 and -4. The tombstone's chest below adds nothing.
  bag.AddItem("Wood",20);gui.OnSelectedItem(bag.GetItem("Wood"));bag.AddItem("Wood",5);chest.RPC_StackResponse(0,true);gui.OnDropOutside(chest.GetInventory().GetItem("Wood"));
  bag.AddItem("Stone",4);gui.OnSelectedItem(bag.GetItem("Stone"));chest.RPC_TakeAllResponse(0,true);
  var grave=new GameObject("TombStone");grave.AddComponent<TombStone>();var lost=new GameObject("Container",grave);lost.AddComponent<ZNetView>().m_zdo=new ZDO();
  Container dead=lost.AddComponent<Container>();dead.GetInventory().AddItem("Coins",9);dead.RPC_TakeAllResponse(0,true);
  string path=Path.Combine(dir,"pending-42.tsv");string[] rows=File.ReadAllLines(path);
  Assert.Equal(new[]{"-5:12 Wood 20","-5:12 Wood 5","-5:12 Wood -25","-5:12 Stone 4","-5:12 Stone -4"},rows.Select(row=>string.Join(" ",row.Split('\t').Skip(2))));
  Run(1);Assert.Equal(rows,got.Where(text=>text.StartsWith(Event)).Select(text=>text.Substring(Event.Length+1)).Distinct());
  // An Ack carries the 32-character id that starts a row and removes only that row from the queue.
  others[0].InvokeRoutedRPC(from,Ack,rows[1].Substring(0,32));Run(1);Assert.Equal(rows.Where(row=>row!=rows[1]),File.ReadAllLines(path));
  // This Ack is only delivered before unload, with no Update, yet its row is gone as well.
  others[0].InvokeRoutedRPC(from,Ack,rows[2].Substring(0,32));Thread.Sleep(20);ZRoutedRpc.instance.Deliver();loader.SendMessage("OnDestroy");Assert.Equal(rows.Skip(3).Prepend(rows[0]),File.ReadAllLines(path));
 }
 [Fact]public void ClientWithAnInvalidQueueStaysNotReady(){
  Directory.CreateDirectory(dir);File.WriteAllText(Path.Combine(dir,"pending-42.tsv"),"bad\n");
  InventoryGui gui=Client();Player.m_localPlayer.GetInventory().AddItem("Wood",2);gui.OnSelectedItem(Player.m_localPlayer.GetInventory().GetItem("Wood"));
  // The unreadable queue stays byte for byte as it was, and the new transfer is not appended.
  Assert.Equal("bad\n",File.ReadAllText(Path.Combine(dir,"pending-42.tsv")));
 }
}
