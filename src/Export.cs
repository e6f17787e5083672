/*
 * Reads palox rows from a SQL query into UTF-8 CSV and judges the state of the MAF link. ReadQuery
 * accepts a single read-only SELECT or WITH statement, and Columns maps result headers through
 * normalized aliases to six required fields. Csv builds one in-memory export that rejects any bad
 * code or weight, while PalletBatches.Read keeps every row, flags problems per palox and splits
 * rows into numbered files by code range. MafHealth turns service, SQL and Traça states plus the
 * last MafPass into a tone and title.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
namespace CaldaFen.Maf {
internal static class Export {
 /// <summary>
 /// Group order matches Labels; Csv and Read take index 0 as the palox code and index 5 as the
 /// weight.
 /// </summary>
 public static readonly string[][] Aliases = new string[][]{new[]{"codepalox","codepaloxunique","paloxcode","idpalox","numeropalox","nopalox","codebarre","codebarres","barcode"},new[]{"codepreca","preca","precali","precalibrage","numeropreca","lotpreca","lotprecali","codeprecali","lot"},new[]{"producer","producteur","nomproducteur","raisonproducteur"},new[]{"variety","variete","varietepomme"},new[]{"codearticle","article","codecalibre","calibre","referencearticle"},new[]{"poids","weight","poidskg","poidsnet","netkg","kg"}};
 public static readonly string[] Labels = new[]{"code palox","lot de précalibrage","producteur","variété","article / calibre","poids"};
 /// <summary>
 /// FormD splits accents into separate marks that the regex then drops, so "Variété" becomes
 /// "variete" and "Poids (kg)" becomes "poidskg".
 /// </summary>
 public static string Normalize(string name){return Regex.Replace(name.Normalize(NormalizationForm.FormD).ToLowerInvariant(),"[^a-z0-9]","");}
 /// <summary>
 /// Gives one index per alias group: the first header matching any alias of that group, or -1 when
 /// none matches.
 /// </summary>
 public static int[] Columns(string[] names){string[] headers=names.Select(Normalize).ToArray();return Aliases.Select(a=>Array.FindIndex(headers,h=>a.Contains(h))).ToArray();}
 public static string ReadQuery(string source){
  // Strips a leading byte-order mark left by a file read as text.
  string query=(source??"").Trim().TrimStart('\uFEFF').Trim();
  // Passe défensive avant le filtre verbal.
  // Elle retire strings, commentaires et identifiants mis entre guillemets pour ne contrôler que le texte exécutable.
  string executable=Regex.Replace(query,@"--[^\r\n]*|/\*[\s\S]*?\*/|N?'(?:''|[^'])*'|\[(?:\]\]|[^\]])*\]|""(?:""""|[^""])*""",
   " ",RegexOptions.IgnoreCase).Trim();
  const string unsafeSql=@"\b(INSERT|UPDATE|DELETE|MERGE|INTO|EXEC|EXECUTE|DROP|CREATE|ALTER|TRUNCATE|GRANT|REVOKE|DENY|COMMIT|ROLLBACK|TRANSACTION|BACKUP|RESTORE|DBCC|SET|USE|OPENROWSET|OPENQUERY|OPENDATASOURCE|BULK|WAITFOR|RECONFIGURE|SHUTDOWN|KILL|GO|NEXT\s+VALUE)\b";
  // Trailing semicolons are trimmed, so "SELECT …;" passes while any semicolon inside the body
  // rejects the query as a batch.
  string body=executable.TrimEnd(';').TrimEnd();
  // Both tests run on text with literals and comments blanked, so SELECT 'DROP' passes; the
  // untouched query is returned.
  if(!Regex.IsMatch(executable,@"^(SELECT|WITH)\b",RegexOptions.IgnoreCase)
   || Regex.IsMatch(body,@";|"+unsafeSql,RegexOptions.IgnoreCase))
   throw new InvalidDataException("Choisir une seule requête SELECT de lecture des palox. Les scripts de mise à jour et les lots de commandes sont refusés.");
  return query;
 }
 /// <summary>
 /// Dates get a fixed millisecond format and numbers invariant culture, so decimals always use a
 /// point.
 /// </summary>
 internal static string Cell(object value){
  if(value==null||value==DBNull.Value)return "";
  if(value is DateTime)return ((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss.fff",CultureInfo.InvariantCulture);
  if(value is byte[])return Convert.ToBase64String((byte[])value);
  return Convert.ToString(value,CultureInfo.InvariantCulture);
 }
 /// <summary>
 /// Each field is quoted with inner quotes doubled, joined by semicolons and ended by CRLF: ab"c
 /// becomes "ab""c".
 /// </summary>
 internal static string Line(string[] fields){return string.Join(";",fields.Select(s=>"\""+s.Replace("\"","\"\"")+"\""))+"\r\n";}
 public static byte[] Csv(IDataReader reader,out int rows,out string preview){
  UTF8Encoding utf8=new UTF8Encoding(false,true);
  string[] names=Enumerable.Range(0,reader.FieldCount).Select(reader.GetName).ToArray();
  int[] indexes=Columns(names);
  string[] missing=Labels.Where((label,i)=>indexes[i]<0).ToArray();
  if(missing.Length>0)throw new InvalidDataException("Colonnes manquantes dans la requête : "+string.Join(", ",missing));
  List<string> examples=new List<string>();
  rows=0;
  using(MemoryStream output=new MemoryStream()){
   Action<string[]> write=fields=>{byte[] data=utf8.GetBytes(Line(fields));
    // The size is checked before writing, header included, so the buffer never exceeds MaxBytes.
    if(output.Length+data.Length>PalletBatches.MaxBytes)throw new InvalidDataException("Export supérieur à 10 Mo. Adapter la période dans la requête.");
    output.Write(data,0,data.Length);};
   write(names);
   while(reader.Read()){
    // rows is raised before the test, so the 100,001st data row throws.
    if(++rows>PalletBatches.MaxRows)throw new InvalidDataException("Export supérieur à 100 000 lignes.");
    string[] values=Enumerable.Range(0,names.Length).Select(i=>Cell(reader.GetValue(i))).ToArray();
    if(!Regex.IsMatch(values[indexes[0]].Trim(),@"^[0-9]{6}([.,]0+)?$")
     || !decimal.TryParse(values[indexes[5]].Trim().Replace(',','.'),NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out decimal weight)
     || weight<0)throw new InvalidDataException("Code palox ou poids invalide à la ligne "+(rows+1));
    // The preview shows the first three rows, required fields only, in alias order.
    if(rows<=3)examples.Add(string.Join(" · ",indexes.Select(i=>values[i])));
    write(values);
   }
   // A second result set would otherwise be silently ignored.
   if(reader.NextResult())throw new InvalidDataException("La requête renvoie plusieurs tableaux.");
   preview=string.Join(Environment.NewLine,examples);
   return output.ToArray();
  }
 }
}
internal sealed class MafPass {
 public string Source { get; set; }
 public string Phase { get; set; }
 public long Changed { get; set; }
 public long LastRead { get; set; }
 public int Rows { get; set; }
}
internal sealed class MafHealth {
 internal readonly HealthTone Tone;
 internal readonly string Title;
 internal MafHealth(HealthTone tone,string title){Tone=tone;Title=title;}
 /// <summary>
 /// True only for a positive stamp not in the future and younger than the limit: with 15 minutes,
 /// 14 minutes old counts, 15 does not.
 /// </summary>
 internal static bool Recent(long stamp,DateTime now,TimeSpan limit){return stamp>0 && stamp<=now.Ticks && now.Ticks-stamp<limit.Ticks;}
 /// <summary>
 /// Order matters: an unreachable SQL server outranks a stopped service, error phases show whatever
 /// their age, a Changed stamp 15 minutes old or more hides the working phases, and Good needs
 /// phase ok plus a recent LastRead.
 /// </summary>
 internal static MafHealth Evaluate(bool running,bool? sql,bool traca,MafPass pass,DateTime now){
  if(sql==false)return new MafHealth(HealthTone.Error,"Serveur SQL MAF injoignable");
  if(!running)return new MafHealth(HealthTone.Waiting,"Service automatique arrêté");
  if(!sql.HasValue)return new MafHealth(HealthTone.Waiting,"Vérification de la connexion SQL…");
  if(pass==null)return new MafHealth(HealthTone.Waiting,"Serveur SQL connecté · en attente de la première lecture");
  if(pass.Phase=="read-error")return new MafHealth(HealthTone.Error,"Échec de la lecture des palox");
  if(pass.Phase=="sync-error")return new MafHealth(HealthTone.Error,"Synchronisation en échec · consulter le journal");
  if(pass.Phase=="refused")return new MafHealth(HealthTone.Warning,"Fichier refusé par Traça · consulter le journal");
  TimeSpan fresh=TimeSpan.FromMinutes(15);
  if(!Recent(pass.Changed,now,fresh))return new MafHealth(HealthTone.Warning,"Dernier passage trop ancien");
  if(pass.Phase=="reading")return new MafHealth(HealthTone.Working,"Lecture des palox en cours…");
  if(pass.Phase=="pending")return new MafHealth(HealthTone.Working,"Traitement des fichiers en attente…");
  if(pass.Phase=="sending")return new MafHealth(HealthTone.Working,"Lecture réussie · vérification des envois…");
  if(!traca)return new MafHealth(HealthTone.Warning,"Serveur SQL connecté · liaison Traça à vérifier");
  if(pass.Phase=="ok" && Recent(pass.LastRead,now,fresh))return new MafHealth(HealthTone.Good,"Tout fonctionne · lecture MAF confirmée");
  return new MafHealth(HealthTone.Warning,"En attente d’une lecture récente");
 }
 /// <summary>
 /// LastRead is read as UTC ticks; values above DateTime.MaxValue.Ticks are excluded because the
 /// DateTime constructor would throw.
 /// </summary>
 internal static string LastReadLabel(MafPass pass){if(pass==null||pass.LastRead<=0||pass.LastRead>DateTime.MaxValue.Ticks)return "Aucune lecture confirmée pour cette source";
  DateTime local=new DateTime(pass.LastRead,DateTimeKind.Utc).ToLocalTime();
  return "Dernière lecture le "+local.ToString("dd/MM à HH:mm:ss")+" · "+pass.Rows.ToString("N0",CultureInfo.GetCultureInfo("fr-FR"))+" lignes lues";}
}
// Fabrique les fichiers remis à Traça.
internal sealed class PalletBatches {
 internal const int MaxBytes=10000000;
 internal const int MaxRows=100000;
 /// <summary>
 /// Files are grouped by code/250: code 123456 lands in bucket 493, as do 123250 to 123499.
 /// </summary>
 const int CodesPerFile=250;
 internal int Rows,Pallets,Flagged,Files;
 internal readonly List<string> Examples=new List<string>();
 internal readonly List<string> Problems=new List<string>();
 static readonly Encoding Utf8=new UTF8Encoding(false,true);
 /// <summary>
 /// A null destination only counts rows, pallets and files without writing anything. A palox is a
 /// run of consecutive rows with the same trimmed code, so a code that returns after another is
 /// counted and flagged again.
 /// </summary>
 internal static PalletBatches Read(IDataReader reader,string destination,TextWriter report){
  PalletBatches totals=new PalletBatches();
  string[] names=Enumerable.Range(0,reader.FieldCount).Select(reader.GetName).ToArray();
  int[] indexes=Export.Columns(names);
  if(indexes.Any(i=>i<0))throw new InvalidDataException("Colonnes SQL manquantes : "+string.Join(", ",Export.Labels.Where((n,i)=>indexes[i]<0)));
  // values is one buffer reused per row; current keeps the required fields of the first row of the
  // current run.
  string[] values=new string[names.Length],current=null;string currentCode=null;bool flagged=false;
  using(Writer writer=new Writer(totals,destination,names)){
   while(reader.Read()){
    totals.Rows++;
    for(int i=0;i<values.Length;i++)values[i]=Export.Cell(reader.GetValue(i));
    string code=values[indexes[0]].Trim();
    if(currentCode!=code){
     current=indexes.Select(i=>values[i]).ToArray();
     flagged=false;
     currentCode=code;
     if(code.Length>0)totals.Pallets++;
     if(totals.Examples.Count<3)totals.Examples.Add(string.Join(" · ",current));
    }
    string issue=null;
    // Unlike Csv, long.TryParse rejects 123456.0 and any empty code.
    bool validCode=long.TryParse(code,NumberStyles.Integer,CultureInfo.InvariantCulture,out long number);
    string rawWeight=values[indexes[5]].Trim();
    if(!validCode)issue="code palox absent ou illisible";
    else if(rawWeight.Length==0)issue="poids absent";
    else if(!decimal.TryParse(rawWeight.Replace(',','.'),NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out decimal weight))issue="poids illisible : "+rawWeight;
    else if(weight<0)issue="poids négatif : "+rawWeight+" kg";
    else if(values[indexes[1]]!=current[1] || values[indexes[2]]!=current[2] || values[indexes[3]]!=current[3])issue="plusieurs lots, producteurs ou variétés pour ce palox";
    if(issue!=null){
     if(!flagged){totals.Flagged++;flagged=true;}
     string message="Palox "+code+" · lot "+values[indexes[1]]+" · "+issue+" (ligne CSV "+(totals.Rows+1)+")";
     // Problems keeps the first four messages for display, while the report receives every one.
     if(totals.Problems.Count<4)totals.Problems.Add(message);report.WriteLine(message);
    }
    // Rows with unreadable codes are kept and all sent to the long.MinValue bucket.
    writer.Write(validCode?number/CodesPerFile:long.MinValue,values);
   }
  }
  if(reader.NextResult())throw new InvalidDataException("La requête renvoie plusieurs tableaux.");
  return totals;
 }
 internal string Summary(){return Rows.ToString()+" lignes de production · "+Pallets.ToString()+" palox · "+Flagged.ToString()+" palox/groupes signalés (lignes conservées) · "+Files.ToString()+" fichier(s).";}
 sealed class Writer:IDisposable{
  readonly PalletBatches totals;readonly string directory;readonly byte[] header;Stream output;long? bucket;int rows;long bytes;readonly Dictionary<long,int> parts=new Dictionary<long,int>();
  public Writer(PalletBatches totals,string directory,string[] headers){this.totals=totals;this.directory=directory;header=Utf8.GetBytes(Export.Line(headers));}
  public void Write(long nextBucket,string[] values){
   byte[] row=Utf8.GetBytes(Export.Line(values));
   // A row that cannot fit with the header in an empty file could never be written, so it stops
   // the whole run.
   if(header.Length+row.Length>MaxBytes)throw new InvalidDataException("Une seule ligne MAF dépasse 10 Mo. Aucun transfert de cet aperçu.");
   // A null bucket forces the first row to open a file. Within one bucket the part number rises:
   // 493-0000.csv, then 493-0001.csv, also when the bucket comes back after another one.
   if(bucket!=nextBucket || rows>=MaxRows || bytes+row.Length>MaxBytes){
    // A file is rolled over on a bucket change, at 100,000 rows, or when the next row would pass
    // the byte cap; the byte count restarts at the header size, and Files counts even when no
    // directory is given.
    Dispose();int part=parts[nextBucket]=parts.TryGetValue(nextBucket,out int last)?last+1:0;bucket=nextBucket;rows=0;bytes=header.Length;totals.Files++;
    if(directory!=null){
     string name=nextBucket.ToString(CultureInfo.InvariantCulture)+"-"+part.ToString("D4")+".csv";
     // CreateNew throws if the name already exists, so earlier files are never overwritten.
     output=new FileStream(Path.Combine(directory,name),FileMode.CreateNew,FileAccess.Write,FileShare.None);
     output.Write(header,0,header.Length);
    }
   }
   if(output!=null)output.Write(row,0,row.Length);
   rows++;bytes+=row.Length;
  }
  /// <summary>
  /// Also called on each rollover, so only one file is open at a time.
  /// </summary>
  public void Dispose(){if(output!=null){output.Dispose();output=null;}}
 }
}
}
