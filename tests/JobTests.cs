/*
 * Integration tests that drive Station and Agent against a helper executable run under mono, which
 * StandIn starts with a SQL port, an upload port and a folder where received uploads land. xUnit
 * builds one StandIn for the whole class through IClassFixture, so the remote side and its
 * Received folder are shared by every test. A new JobTests instance is built for each test, and
 * its constructor gives Station a fresh local folder, so local files never carry over between
 * tests. Tests assert the exact messages Station returns, the files it writes and the pass phase
 * it records. Some tests change the upload URL variable and set it back before they end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using Xunit;

namespace CaldaFen.Maf.Tests {
/// <summary>
/// The stand-ins of SQL Server and Traça, started with mono for the tests that need them.
/// </summary>
public sealed class StandIn:IDisposable {
 /// <summary>
 /// Owned by this instance and killed in Dispose.
 /// </summary>
 readonly Process process;
 /// <summary>
 /// A unique path per instance, passed to the executable as its folder argument. Tests count the
 /// files in it to see what was delivered.
 /// </summary>
 public readonly string Received=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N"));
 /// <summary>
 /// Saved and the test constructor target the same two ports, so changing either default means
 /// changing them too.
 /// </summary>
 public StandIn():this(14331,18081,null){}
 /// <summary>
 /// Lets a test start a second instance on other ports with a seed script. A null seed leaves the
 /// seed argument out.
 /// </summary>
 internal StandIn(int sql,int traca,string seed){
  // The working directory is the test output folder, so the relative executable name resolves
  // there.
  process=Process.Start(new ProcessStartInfo("mono","CaldaFen-Stubs.exe sql="+sql+" traca="+traca+" key=cle-test folder="+Received+(seed==null?"":" seed="+seed)){UseShellExecute=false,RedirectStandardOutput=true,WorkingDirectory=AppDomain.CurrentDomain.BaseDirectory});
  // Blocks until the SQL port accepts a TCP connection, retrying every 100 ms. Once tries passes
  // 100 (about ten seconds) it rethrows the SocketException, so the fixture fails instead of the
  // tests hanging. Only the SQL port is probed.
  for(int tries=0;;tries++)try{using(new TcpClient("127.0.0.1",sql))return;}catch(SocketException){if(tries>100)throw;System.Threading.Thread.Sleep(100);}
 }
 /// <summary>
 /// Kills the process only. The Received folder stays on disk.
 /// </summary>
 public void Dispose(){process.Kill();process.Dispose();}
}
public class JobTests:IClassFixture<StandIn> {
 readonly StandIn standIn;
 /// <summary>
 /// Builds settings aimed at the default fixture. The query doubles as QueryName, and an empty
 /// query makes Station detect the view itself, as the preview test shows.
 /// </summary>
 static Settings Saved(string query=""){return new Settings{Server="127.0.0.1",Port=14331,Password="maf",Token="cle-test",Query=query,QueryName=query};}
 public JobTests(StandIn standIn){
  this.standIn=standIn;Environment.SetEnvironmentVariable("CALDAFEN_TRACA_URL","http://127.0.0.1:18081/");
  // Station.Folder is static, so each test gets a new directory here before it touches journal,
  // pending or signal files.
  Station.Folder=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N"));Station.SetupDirectory();
 }
 [Fact] public void TestConnectionSaysWhatItReachedOrWhy(){
  Assert.Equal("Connexion réussie · 127.0.0.1,14331 · base productionv50 · SQL Server 15.00.2000",Station.Test(Saved()));
  // Each failure case starts from a fresh Saved(), so only one field differs. An unreachable port
  // only has to throw, with no message checked.
  Settings wrong=Saved();wrong.Password="autre";Assert.Contains("Login failed for user 'caldafen_lecture'",Assert.ThrowsAny<Exception>(()=>Station.Test(wrong)).Message);
  wrong=Saved();wrong.Database="archives";Assert.Contains("Cannot open database \"archives\"",Assert.ThrowsAny<Exception>(()=>Station.Test(wrong)).Message);
  wrong=Saved();wrong.Port=14339;Assert.ThrowsAny<Exception>(()=>Station.Test(wrong));
 }
 [Fact] public void PreviewReadsTheDetectedViewThenAChosenQuery(){
  // With an empty query, used reports the view Station detected.
  byte[] csv=Station.Read(Saved(),out int rows,out string sample,out string used);
  Assert.Equal("dbo.VueExportPalox",used);Assert.Equal(10,rows);Assert.StartsWith("499998 · P-0410 · Verger des Aulnes · Gala · 75-80 · 302.5",sample);
  // Reading the detected view by name must give byte-identical CSV.
  Assert.Equal(csv,Station.Read(Saved(used),out rows,out sample,out used));
  Station.Read(Saved(Export.ReadQuery("SELECT * FROM dbo.VueExportPalox WHERE Variete = 'Golden'")),out rows,out sample,out used);Assert.Equal(4,rows);
  Assert.Contains("no such table",Assert.ThrowsAny<Exception>(()=>Station.Read(Saved("SELECT * FROM Absente"),out rows,out sample,out used)).Message);
  // A two-statement query is refused as InvalidDataException, whereas a missing table surfaces the
  // SQL error message.
  Assert.Throws<InvalidDataException>(()=>Station.Read(Saved("SELECT * FROM Vue; DROP TABLE Production"),out rows,out sample,out used));
  Assert.Contains("Colonnes manquantes",Assert.Throws<InvalidDataException>(()=>Station.Read(Saved("dbo.VueCalibres"),out rows,out sample,out used)).Message);
 }
 [Fact] public void NoCompatibleViewIsSaid(){
  // The seed defines only a view without the required columns, so this instance has nothing
  // compatible to detect.
  string seed=Path.GetTempFileName();File.WriteAllText(seed,"CREATE TABLE Production (CodePalox INTEGER); CREATE VIEW VueCalibres AS SELECT CodePalox FROM Production;");
  // Other ports let this instance run beside the shared fixture. The using block stops it even if
  // the assertion fails.
  using(new StandIn(14332,18082,seed)){Settings cfg=Saved();cfg.Port=14332;
   Assert.Contains("Aucune vue MAF compatible",Assert.Throws<InvalidDataException>(()=>Station.Read(cfg,out int rows,out string sample,out string used)).Message);}
 }
 [Fact] public void StandardHistoryPreviewWritesTheAnomalies(){
  // UseStandard rewrites cfg.Query to a query that IsStandard recognises.
  Settings cfg=Saved();Station.UseStandard(cfg);Assert.True(Station.IsStandard(cfg.Query));
  string preview=Station.PreviewStandard(cfg);
  Assert.Contains("8 lignes de production · 4 palox · 1 palox/groupes signalés (lignes conservées) · 2 fichier(s).",preview);
  Assert.Contains("500000 · P-0411 · Verger des Aulnes · Gala · 70-75 · 250",preview);
  Assert.Equal("Palox 500002 · lot P-0414 · plusieurs lots, producteurs ou variétés pour ce palox (ligne CSV 7)",File.ReadAllText(Station.FileAt("anomalies-apercu.txt")).Trim());
 }
 [Fact] public void SchemaListsTablesColumnsAndTypes(){
  string[] lines=Station.Schema(Saved()).Split(new[]{"\r\n"},StringSplitOptions.RemoveEmptyEntries);
  Assert.Equal("Table\tColonne\tType",lines[0]);Assert.Contains("dbo.VueExportPalox\tPoids\treal",lines);Assert.Equal(17,lines.Length);
 }
 [Fact] public void SendNowDeliversOnlyNewFiles(){
  // Saving first makes Station.Load() return these settings, so SourceId below matches the source
  // the sync recorded.
  Settings cfg=Saved();Station.UseStandard(cfg);Station.Save(cfg);
  string first=Station.Sync(cfg);Station.Record(first);
  Assert.EndsWith("Envoi Traça · 2 fichier(s) envoyé(s), 0 inchangé(s).",first);
  Assert.Equal(2,Directory.GetFiles(standIn.Received,"*-200?-0000.csv").Length);
  // The second sync sends nothing, since both files are unchanged.
  Assert.EndsWith("0 fichier(s) envoyé(s), 2 inchangé(s).",Station.Sync(cfg));
  MafPass pass=Station.LastPass(Station.SourceId(Station.Load()));Assert.Equal("ok",pass.Phase);Assert.Equal(8,pass.Rows);
  Assert.Contains(first,File.ReadAllText(Station.FileAt("journal.txt")));
  Assert.Empty(Directory.GetFileSystemEntries(Station.FileAt("en-attente")));
 }
 [Fact] public void RefusedAndFailedSendsStayPending(){
  // Received is shared across the class, so the count is taken before sending and compared
  // afterwards.
  Settings cfg=Saved("dbo.VueExportPalox");cfg.Token="mauvaise";int received=Directory.GetFiles(standIn.Received).Length;
  Assert.Contains("Traça a refusé · Clé d’import refusée.",Station.Sync(cfg));
  Assert.Equal("refused",Station.LastPass(Station.SourceId(cfg)).Phase);
  // Points uploads at a port with no listener, to make the send fail rather than be refused.
  Environment.SetEnvironmentVariable("CALDAFEN_TRACA_URL","http://127.0.0.1:18089/");
  Assert.Contains("Échec de l’envoi",Station.Sync(cfg));Assert.Equal("sync-error",Station.LastPass(Station.SourceId(cfg)).Phase);
  Assert.Equal(2,Directory.GetDirectories(Station.FileAt("en-attente")).Length);
  Environment.SetEnvironmentVariable("CALDAFEN_TRACA_URL","http://127.0.0.1:18081/");cfg.Token="cle-test";
  // With the URL and token restored, exactly one file goes out and the shared folder grows by one.
  Assert.EndsWith("1 fichier(s) envoyé(s), 2 inchangé(s).",Station.Sync(cfg));
  Assert.Equal(received+1,Directory.GetFiles(standIn.Received).Length);
 }
 [Fact] public void ServiceSignalsAndSyncs(){
  // Invokes private instance methods by name with one null argument. A wrong name makes GetMethod
  // return null and the call throw.
  var agent=new Agent();Action<string> call=name=>typeof(Agent).GetMethod(name,BindingFlags.NonPublic|BindingFlags.Instance).Invoke(agent,new object[]{null});
  Settings cfg=Saved("dbo.VueExportPalox");cfg.Token="mauvaise";Station.Save(cfg);
  // Two refused signals must not create the signal file.
  call("ReportPresence");call("ReportPresence");Assert.False(File.Exists(Station.FileAt("dernier-signal-utc.txt")));
  cfg.Token="cle-test";Station.Save(cfg);call("ReportPresence");
  // The file holds a round-trip UTC timestamp, which must fall within three minutes of now.
  Assert.True(MafHealth.Recent(DateTime.Parse(File.ReadAllText(Station.FileAt("dernier-signal-utc.txt")),null,System.Globalization.DateTimeStyles.RoundtripKind).Ticks,DateTime.UtcNow,TimeSpan.FromMinutes(3)));
  call("Tick");
  string[] journal=File.ReadAllLines(Station.FileAt("journal.txt"));
  // Two refused calls leave a single failure line, followed by one line for recovery and one for
  // the sync from Tick.
  Assert.Equal(3,journal.Length);Assert.Contains("Signal de connexion à Traça en échec · Traça a refusé",journal[0]);Assert.EndsWith("Signal de connexion à Traça rétabli.",journal[1]);
  Assert.EndsWith("dbo.VueExportPalox · 10 lignes. Envoi Traça · 1 fichier(s) envoyé(s), 0 inchangé(s).",journal[2]);
 }
}
}
