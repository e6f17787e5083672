/*
 * Unit tests for Export, MafHealth, PalletBatches and Station that need no server. Rows builds
 * in-memory readers with the French export headers. The assembly attribute turns off parallel runs
 * across every class in the assembly, because Station.Folder is static and the upload URL is a
 * process-wide environment variable, both shared with JobTests.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
namespace CaldaFen.Maf.Tests {
public class RuleTests {
 /// <summary>
 /// Every column is typed object so cells keep their raw values. Each row needs six values in
 /// header order.
 /// </summary>
 internal static IDataReader Rows(params object[][] rows){
  var table=new DataTable();foreach(string name in new[]{"Code palox","Lot","Producteur","Variété","Calibre","Poids (kg)"})table.Columns.Add(name,typeof(object));
  foreach(object[] row in rows)table.Rows.Add(row);return table.CreateDataReader();
 }
 [Fact] public void ReadQueryKeepsOneSelectAndRefusesScripts(){
  // The byte-order mark and outer whitespace are stripped. The leading comment and the semicolon
  // inside the literal are kept.
  Assert.Equal("-- palox\r\nSELECT * FROM Vue WHERE Lot <> 'INSERT; DROP';",Export.ReadQuery("\uFEFF -- palox\r\nSELECT * FROM Vue WHERE Lot <> 'INSERT; DROP'; "));
  // Refused cases: a non-SELECT, two statements, the word set used as a column, SELECT INTO, and a
  // comment hiding DELETE.
  foreach(string script in new[]{"UPDATE Vue SET Poids = 0","SELECT 1; SELECT 2","SELECT set FROM Vue","SELECT * INTO Copie FROM Vue","/* SELECT */ DELETE FROM Vue"})
   Assert.Throws<InvalidDataException>(()=>Export.ReadQuery(script));
 }
 [Fact] public void CsvChecksColumnsCodesAndWeights(){
  // Result slots map roles to input indexes, with -1 for absent. Slot 0 gets 1 ("ID Palox"), not
  // 2, and slot 3 gets 0 ("Variété").
  Assert.Equal(new[]{1,-1,-1,0,-1,-1},Export.Columns(new[]{"Variété","ID Palox","idpalox"}));
  byte[] csv=Export.Csv(Rows(new object[]{"500001.00","L\"1","Roussel","Gala","75-80","12,5"}),out int rows,out string preview);
  // Cells are quoted with inner quotes doubled, separated by semicolons and ended with CRLF, in
  // UTF-8 without a byte-order mark. Values keep their original text, such as "500001.00" and
  // "12,5".
  Assert.Equal("\"Code palox\";\"Lot\";\"Producteur\";\"Variété\";\"Calibre\";\"Poids (kg)\"\r\n\"500001.00\";\"L\"\"1\";\"Roussel\";\"Gala\";\"75-80\";\"12,5\"\r\n",new System.Text.UTF8Encoding(false).GetString(csv));
  Assert.Equal(1,rows);Assert.Equal("500001.00 · L\"1 · Roussel · Gala · 75-80 · 12,5",preview);
  foreach(object[] bad in new[]{new object[]{"50001","L","P","V","A","1"},new object[]{"500001","L","P","V","A",""},new object[]{"500001","L","P","V","A","-1"},new object[]{"500001","L","P","V","A","1 000"}})
   Assert.Contains("ligne 2",Assert.Throws<InvalidDataException>(()=>Export.Csv(Rows(bad),out rows,out preview)).Message);
  var table=new DataTable();table.Columns.Add("codepalox");table.Columns.Add("poids");
  // With only code and weight present, the message lists the four missing roles.
  Assert.Contains("lot de précalibrage, producteur, variété, article / calibre",Assert.Throws<InvalidDataException>(()=>Export.Csv(table.CreateDataReader(),out rows,out preview)).Message);
 }
 [Fact] public void HealthFollowsItsOrder(){
  DateTime now=new DateTime(2026,12,15,8,0,0,DateTimeKind.Utc);
  // Sets both Changed and LastRead the given number of minutes before now.
  Func<string,int,MafPass> pass=(phase,minutes)=>new MafPass{Phase=phase,Changed=now.AddMinutes(-minutes).Ticks,LastRead=now.AddMinutes(-minutes).Ticks};
  Assert.Equal(HealthTone.Error,MafHealth.Evaluate(false,false,true,null,now).Tone);
  Assert.Equal("Service automatique arrêté",MafHealth.Evaluate(false,true,true,pass("ok",1),now).Title);
  Assert.Equal(HealthTone.Waiting,MafHealth.Evaluate(true,null,true,pass("ok",1),now).Tone);
  Assert.Equal(HealthTone.Error,MafHealth.Evaluate(true,true,true,pass("sync-error",60),now).Tone);
  Assert.Equal(HealthTone.Warning,MafHealth.Evaluate(true,true,true,pass("refused",1),now).Tone);
  // At 15 minutes a reading pass counts as too old, while a pending pass at 14 minutes is still
  // working.
  Assert.Equal("Dernier passage trop ancien",MafHealth.Evaluate(true,true,true,pass("reading",15),now).Title);
  Assert.Equal(HealthTone.Working,MafHealth.Evaluate(true,true,true,pass("pending",14),now).Tone);
  Assert.Equal(HealthTone.Warning,MafHealth.Evaluate(true,true,false,pass("ok",1),now).Tone);
  Assert.Equal(HealthTone.Good,MafHealth.Evaluate(true,true,true,pass("ok",1),now).Tone);
  // A timestamp one minute in the future is not recent.
  Assert.False(MafHealth.Recent(now.AddMinutes(1).Ticks,now,TimeSpan.FromMinutes(3)));
  Assert.Equal("Aucune lecture confirmée pour cette source",MafHealth.LastReadLabel(new MafPass{LastRead=long.MaxValue}));
 }
 [Fact] public void BatchesGroupFlagAndSplitByCodes(){
  string folder=Directory.CreateDirectory(Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N"))).FullName;
  var report=new StringWriter();
  // Code 500000 appears three times with different lots. The other rows carry an empty weight, a
  // negative weight and the non-numeric code "x".
  PalletBatches batches=PalletBatches.Read(Rows(new object[]{"500000","L1","P","V","A","10"},new object[]{"500000","L2","P","V","A","5"},new object[]{"500000","L3","P","V","A","5"},
   new object[]{"500001","L1","P","V","A",""},new object[]{"500250","L4","P","V","A","-2"},new object[]{"x","L5","P","V","A","1"}),folder,report);
  Assert.Equal("6 lignes de production · 4 palox · 4 palox/groupes signalés (lignes conservées) · 3 fichier(s).",batches.Summary());
  // The unparsable code goes to the file prefixed with long.MinValue.
  Assert.Equal(new[]{"-9223372036854775808-0000.csv","2000-0000.csv","2001-0000.csv"},Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n=>n,StringComparer.Ordinal));
  Assert.Equal(5,report.ToString().Split('\n').Length-1);
  Assert.Equal(4,batches.Problems.Count);Assert.Contains("poids négatif : -2 kg",batches.Problems[3]);
  // Reading again into a folder that already holds these files throws IOException.
  Assert.Throws<IOException>(()=>PalletBatches.Read(Rows(new object[]{"500000","L1","P","V","A","10"}),folder,report));
  folder=Directory.CreateDirectory(Path.Combine(folder,"retour")).FullName;
  PalletBatches.Read(Rows(new object[]{"500000","L1","P","V","A","10"},new object[]{"500000.5","L1","P","V","A","1"},new object[]{"500001","L1","P","V","A","10"}),folder,report);
  // The 0001 suffix appears once a second file shares the 2000 prefix. The fractional code
  // 500000.5 joins the long.MinValue file.
  Assert.Equal(new[]{"-9223372036854775808-0000.csv","2000-0000.csv","2000-0001.csv"},Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n=>n,StringComparer.Ordinal));
 }
 [Fact] public void StationKeepsSettingsJournalAndPasses(){
  Station.Folder=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N"));Station.SetupDirectory();
  // With nothing saved, Load returns the default server.
  Assert.Equal("192.168.1.130",Station.Load().Server);
  Station.Save(new Settings{Server="127.0.0.1",Port=14331,Password="p\"é",Query="dbo.Vue"});Settings saved=Station.Load();
  // The quote and accent in the password survive the round trip. QueryName stays empty when only
  // Query is set.
  Assert.Equal(new object[]{"127.0.0.1",14331,"p\"é","dbo.Vue",""},new object[]{saved.Server,saved.Port,saved.Password,saved.Query,saved.QueryName});
  Station.MigrateWindowSettings(saved);Assert.Equal("dbo.Vue",saved.QueryName);
  // SourceId depends on Query: changing it gives a different id.
  Assert.Equal(Station.SourceId(saved),Station.SourceId(Station.Load()));saved.Query="dbo.Autre";Assert.NotEqual(Station.SourceId(saved),Station.SourceId(Station.Load()));
  Station.Atomic(Station.FileAt("signal.txt"),new byte[]{1,2,3});Station.Atomic(Station.FileAt("signal.txt"),new byte[]{4});
  // The second write replaces the first and leaves no extra file matching signal*.
  Assert.Equal(new byte[]{4},File.ReadAllBytes(Station.FileAt("signal.txt")));Assert.Single(Directory.GetFiles(Station.Folder,"signal*"));
  Station.Record("un");Station.Record("deux\r\n");
  // Each entry is prefixed with a timestamp, and a trailing CRLF in the message is not doubled.
  Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d · un\r\n\d{4}-\d\d-\d\d \d\d:\d\d:\d\d · deux\r\n$",File.ReadAllText(Station.FileAt("journal.txt")));
  Assert.Null(Station.LastPass(Station.SourceId(saved)));
 }
}
}
