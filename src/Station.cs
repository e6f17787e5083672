using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace CaldaFen.Maf {
/// <summary>
/// What the window and the service share: the data folder, the settings, the journal, the MAF
/// database and Traça.
/// </summary>
static class Station {
 /// <summary>
 /// Traça's portal. The environment variable CALDAFEN_TRACA_URL, an address ending in "/", points
 /// it at another server, such as this machine's stand-in.
 /// </summary>
 const string Portal="https://portail-traca.example/";
 static string Traca{get{return Environment.GetEnvironmentVariable("CALDAFEN_TRACA_URL")??Portal;}}
 const string Standard="palox depuis 500000";
 /// <summary>
 /// The one folder of the window and the service. Tests point it at a temporary folder.
 /// </summary>
 internal static string Folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"CaldaFen","Connecteur MAF");
 static readonly JavaScriptSerializer Json=new JavaScriptSerializer();
 public static void SetupDirectory(){Directory.CreateDirectory(Folder);}
 public static string FileAt(string name){return Path.Combine(Folder,name);}
 /// <summary>
 /// The JSON files of the data folder: null when the file is missing.
 /// </summary>
 static T Stored<T>(string name) where T:class{string file=FileAt(name);return File.Exists(file)?Json.Deserialize<T>(File.ReadAllText(file)):null;}
 static void Store(string name,object value){Atomic(FileAt(name),Encoding.UTF8.GetBytes(Json.Serialize(value)));}
 public static Settings Load(){return Stored<Settings>("parametres.json")??new Settings();}
 public static void Save(Settings cfg){Store("parametres.json",cfg);}
 /// <summary>
 /// Settings saved without a source name show their query as its name.
 /// </summary>
 public static void MigrateWindowSettings(Settings cfg){if(String.IsNullOrEmpty(cfg.QueryName))cfg.QueryName=cfg.Query;}
 /// <summary>
 /// The file is written beside its target, then put in its place, so a reader sees the old or the
 /// new content, never a part.
 /// </summary>
 public static void Atomic(string path,byte[] data){string temporary=path+".tmp";File.WriteAllBytes(temporary,data);if(File.Exists(path))File.Replace(temporary,path,null);else File.Move(temporary,path);}
 public static void Record(string text){File.AppendAllText(FileAt("journal.txt"),DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+" · "+text.Trim()+"\r\n");}
 static SqlConnection Open(Settings cfg){var connection=new SqlConnection(new SqlConnectionStringBuilder{DataSource=cfg.Server+","+cfg.Port,InitialCatalog=cfg.Database,UserID=cfg.User,Password=cfg.Password,TrustServerCertificate=cfg.TrustLocalCertificate}.ConnectionString);connection.Open();return connection;}
 static T Query<T>(Settings cfg,string sql,Func<SqlDataReader,T> use){using(var connection=Open(cfg))using(var command=new SqlCommand(sql,connection){CommandTimeout=300})using(var reader=command.ExecuteReader())return use(reader);}
 public static string Test(Settings cfg){using(var connection=Open(cfg))return "Connexion réussie · "+cfg.Server+","+cfg.Port+" · base "+connection.Database+" · SQL Server "+connection.ServerVersion;}
 /// <summary>
 /// A view name may carry its schema: "dbo.Vue" becomes "[dbo].[Vue]".
 /// </summary>
 static string Name(string name){return string.Join(".",name.Split('.').Select(part=>"["+part.Trim('[',']').Replace("]","]]")+"]"));}
 /// <summary>
 /// The first view, in schema and name order, whose columns give all six labels. The key is the
 /// view's name, the elements its columns.
 /// </summary>
 static IGrouping<string,string> CompatibleView(Settings cfg){
  return Query(cfg,"SELECT c.TABLE_SCHEMA, c.TABLE_NAME, c.COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS c JOIN INFORMATION_SCHEMA.VIEWS v ON v.TABLE_SCHEMA = c.TABLE_SCHEMA AND v.TABLE_NAME = c.TABLE_NAME ORDER BY c.TABLE_SCHEMA, c.TABLE_NAME, c.ORDINAL_POSITION",reader=>{
   var columns=new List<string[]>();while(reader.Read())columns.Add(new[]{reader.GetString(0)+"."+reader.GetString(1),reader.GetString(2)});
   return columns.GroupBy(c=>c[0],c=>c[1]).FirstOrDefault(view=>Export.Columns(view.ToArray()).All(i=>i>=0));})
   ??throw new InvalidDataException("Aucune vue MAF compatible : choisir le fichier SQL de l’export.");
 }
 /// <summary>
 /// A query holds white space, a view name does not.
 /// </summary>
 public static byte[] Read(Settings cfg,out int rows,out string sample,out string used){
  string query=(cfg.Query??"").Trim();
  used=query.Length==0?CompatibleView(cfg).Key:cfg.QueryName;
  string sql=query.Any(char.IsWhiteSpace)?Export.ReadQuery(query):"SELECT * FROM "+Name(query.Length==0?used:query);
  int count=0;string preview=null;
  byte[] csv=Query(cfg,sql,reader=>Export.Csv(reader,out count,out preview));
  rows=count;sample=preview;return csv;
 }
 public static void UseStandard(Settings cfg){cfg.Query=cfg.QueryName=Standard;}
 public static bool IsStandard(string query){return query==Standard;}
 /// <summary>
 /// The compatible view's pallets from code 500000, in code order, since PalletBatches groups
 /// consecutive rows.
 /// </summary>
 static PalletBatches ReadStandard(Settings cfg,string destination,TextWriter report){
  var view=CompatibleView(cfg);string code=Name(view.ElementAt(Export.Columns(view.ToArray())[0]));
  return Query(cfg,"SELECT * FROM "+Name(view.Key)+" WHERE "+code+" >= 500000 ORDER BY "+code,reader=>PalletBatches.Read(reader,destination,report));
 }
 public static string PreviewStandard(Settings cfg){
  PalletBatches batches;using(var report=new StreamWriter(FileAt("anomalies-apercu.txt")))batches=ReadStandard(cfg,null,report);
  return Standard+" · aucun envoi\r\n"+batches.Summary()+"\r\nCode · Lot · Producteur · Variété · Article · Poids\r\n"+string.Join("\r\n",batches.Examples)+(batches.Problems.Count>0?"\r\n\r\nAnomalies :\r\n"+string.Join("\r\n",batches.Problems):"");
 }
 public static string Schema(Settings cfg){
  return Query(cfg,"SELECT TABLE_SCHEMA, TABLE_NAME, COLUMN_NAME, DATA_TYPE FROM INFORMATION_SCHEMA.COLUMNS ORDER BY TABLE_SCHEMA, TABLE_NAME, ORDINAL_POSITION",reader=>{
   var text=new StringBuilder("Table\tColonne\tType\r\n");while(reader.Read())text.Append(reader.GetString(0)+"."+reader.GetString(1)+"\t"+reader.GetString(2)+"\t"+reader.GetString(3)+"\r\n");return text.ToString();});
 }
 static string Hash(byte[] data){using(var sha=SHA256.Create())return string.Concat(sha.ComputeHash(data).Select(b=>b.ToString("x2")));}
 public static string SourceId(Settings cfg){return Hash(Encoding.UTF8.GetBytes(cfg.Server+","+cfg.Port+"\n"+cfg.Database+"\n"+cfg.Query)).Substring(0,16);}
 public static MafPass LastPass(string source){MafPass pass=Stored<MafPass>("dernier-passage.json");return pass!=null&&pass.Source==source?pass:null;}
 /// <summary>
 /// Posts to Traça with the import key and returns its answer. A 4xx answer, Traça's refusal,
 /// throws an InvalidDataException; any other failure another exception.
 /// </summary>
 static string Post(string path,string token,byte[] data){
  using(var client=new HttpClient())using(var content=new ByteArrayContent(data)){
   client.DefaultRequestHeaders.Authorization=new AuthenticationHeaderValue("Bearer",token);
   using(var answer=client.PostAsync(Traca+path,content).Result){string text=answer.Content.ReadAsStringAsync().Result.Trim();
    if((int)answer.StatusCode/100==4)throw new InvalidDataException("Traça a refusé · "+text);
    if(!answer.IsSuccessStatusCode)throw new HttpRequestException("Traça · "+(int)answer.StatusCode+" "+text);
    return text;}}
 }
 public static void SendHeartbeat(Settings cfg){Post("api/maf/signal",cfg.Token,new byte[0]);}
 /// <summary>
 /// Each pass reads into a folder of its own under "en-attente". Folders left by earlier passes
 /// are sent first. A file is sent only when its content differs from its last accepted send, and
 /// is deleted once accepted or unchanged. The pass is stored at each phase for LastPass.
 /// </summary>
 public static string Sync(Settings cfg){
  string source=SourceId(cfg),pending=FileAt("en-attente"),folder=Path.Combine(pending,DateTime.UtcNow.Ticks.ToString("D19"));
  MafPass pass=LastPass(source)??new MafPass{Source=source};
  Action<string> phase=name=>{pass.Phase=name;pass.Changed=DateTime.UtcNow.Ticks;Store("dernier-passage.json",pass);};
  phase("reading");
  int rows;string summary;
  try{
   Directory.CreateDirectory(folder);
   if(IsStandard(cfg.Query))using(var report=new StringWriter()){PalletBatches batches=ReadStandard(cfg,folder,report);rows=batches.Rows;summary=batches.Summary();}
   else{string sample,used;Atomic(Path.Combine(folder,"export.csv"),Read(cfg,out rows,out sample,out used));summary=used+" · "+rows+" lignes.";}
  }catch(Exception error){Directory.Delete(folder,true);phase("read-error");return "Échec de la lecture · "+error.GetBaseException().Message;}
  long read=DateTime.UtcNow.Ticks;int sent=0,unchanged=0;
  var accepted=Stored<Dictionary<string,string>>("envois.json")??new Dictionary<string,string>();
  try{
   foreach(string directory in Directory.GetDirectories(pending).OrderBy(d=>d)){
    phase(directory==folder?"sending":"pending");
    foreach(string file in Directory.GetFiles(directory).OrderBy(f=>f)){
     byte[] data=File.ReadAllBytes(file);string name=Path.GetFileName(file),key=source+"/"+name,hash=Hash(data),last;
     if(accepted.TryGetValue(key,out last)&&last==hash)unchanged++;
     else{Post("api/maf/import?fichier="+Uri.EscapeDataString(name),cfg.Token,data);accepted[key]=hash;Store("envois.json",accepted);sent++;}
     File.Delete(file);
    }
    Directory.Delete(directory);
   }
  }catch(Exception error){phase(error.GetBaseException() is InvalidDataException?"refused":"sync-error");return summary+" Échec de l’envoi · "+error.GetBaseException().Message;}
  pass.LastRead=read;pass.Rows=rows;phase("ok");
  return summary+" Envoi Traça · "+sent+" fichier(s) envoyé(s), "+unchanged+" inchangé(s).";
 }
}
}
