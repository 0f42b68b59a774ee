/*
 * Unit tests fix which rows LedgerProtocol accepts, how Difference compares two stock counts, and
 * how LedgerJournal refuses repeats and sets aside a torn last line. Test parallelism is turned
 * off for the whole assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;
[assembly:CollectionBehavior(DisableTestParallelization=true)]
public class LedgerTests{
 const string Id="0123456789abcdef0123456789abcdef",Sid="76561198000000001";
 static readonly string Row=LedgerProtocol.Encode(Id,1700000000,"-5:12","Wood",20);
 [Fact]public void ValidChecksEveryField(){
  Assert.True(LedgerProtocol.Valid(Row));
  string at=Id+"\t1\t1:2\t";
  // Each bad row breaks one rule: null, a sixth field, an uppercase id, time 0, a location with no
  // colon, a space in the name, count 0, a count beyond ten million either way, or a 101-character
  // name.
  foreach(string bad in new[]{null,Row+"\tx",Id.ToUpper()+Row.Substring(32),Id+"\t0\t-5:12\tWood\t1",Id+"\t1\t5\tWood\t1",at+"Wo od\t1",at+"Wood\t0",at+"Wood\t10000001",at+"Wood\t-10000001",at+new string('W',101)+"\t1"})Assert.False(LedgerProtocol.Valid(bad));
  // The count bound is inclusive, so minus ten million still passes.
  Assert.True(LedgerProtocol.Valid(at+"Wood\t-10000000"));
 }
 [Fact]public void DifferenceSignsAddedAndRemovedItems(){
  var result=LedgerProtocol.Difference(new Dictionary<string,int>{{"Wood",5},{"Stone",2}},new Dictionary<string,int>{{"Wood",3},{"Coins",7}});
  // Each name gets second minus first, with a missing name counting as 0: Wood 3-5=-2, Stone
  // 0-2=-2, Coins 7-0=7.
  Assert.Equal(new Dictionary<string,int>{{"Wood",-2},{"Stone",-2},{"Coins",7}},result);
 }
 [Fact]public void JournalAppendsOncePerWorldSteamIdAndEvent(){
  string path=Path.GetTempFileName();var journal=new LedgerJournal(path);
  // A second journal opened on the same file still refuses the repeat.
  Assert.True(journal.Append(42,Sid,Row));Assert.False(journal.Append(42,Sid,Row));Assert.False(new LedgerJournal(path).Append(42,Sid,Row));
  Assert.True(journal.Append(43,Sid,Row));Assert.True(journal.Append(42,"76561198000000002",Row));
  Assert.Equal(3,File.ReadAllLines(path).Length);Assert.Equal("42\t"+Sid+"\t"+Row,File.ReadAllLines(path)[0]);
  Assert.Throws<ArgumentException>(()=>journal.Append(42,"7656119800000000",Row));Assert.Throws<ArgumentException>(()=>journal.Append(42,Sid,Row+"\tx"));
 }
 [Fact]public void JournalRepairsATornLineAndRefusesAnInvalidRow(){
  string path=Path.GetTempFileName();new LedgerJournal(path).Append(42,Sid,Row);File.AppendAllText(path,"42\t"+Sid+"\t01234");
  Assert.False(new LedgerJournal(path).Append(42,Sid,Row));
  // The torn tail is cut out of the journal and kept whole in a side file named after it plus
  // .partial-.
  Assert.Single(File.ReadAllLines(path));Assert.EndsWith("01234",File.ReadAllText(Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path),Path.GetFileName(path)+".partial-*"))));
  File.AppendAllText(path,"42\tSteam\t"+Row+"\n");Assert.Throws<IOException>(()=>new LedgerJournal(path));
 }
}
