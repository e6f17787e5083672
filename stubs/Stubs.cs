// Stand-in for SQL Server and for the Traça portal, for tries and tests on a machine that has neither.
// SQL Server: enough of TDS 7.4 for Mono's System.Data.SqlClient on 127.0.0.1: pre-login without
// encryption, login against one user, password and database, SQL batches run on an in-memory
// SQLite database seeded from maf.sql. Traça: an HttpListener on 127.0.0.1 that takes the
// presence signal and CSV uploads with one import key and keeps each file received.
// Arguments, each name=value: sql (port), user, password, database, seed, traca (port), key, folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace CaldaFen.Maf.Stubs {
static class Program {
 static Dictionary<string,string> Option;
 static readonly SqliteConnection Db=new SqliteConnection("Data Source=:memory:");
 static void Main(string[] args){
  Option=new[]{"sql=1433","user=caldafen_lecture","password=maf","database=productionv50","seed="+Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"maf.sql"),"traca=8080","key=cle-essai","folder=traca-recus"}
   .Concat(args).Select(a=>a.Split(new[]{'='},2)).GroupBy(a=>a[0]).ToDictionary(g=>g.Key,g=>g.Last()[1]);
  Db.Open();
  // INFORMATION_SCHEMA.X is read as the temporary view INFORMATION_SCHEMA_X.
  using(var seed=new SqliteCommand(File.ReadAllText(Option["seed"])+";CREATE TEMP VIEW INFORMATION_SCHEMA_COLUMNS AS SELECT 'dbo' AS TABLE_SCHEMA, m.name AS TABLE_NAME, p.name AS COLUMN_NAME, lower(p.type) AS DATA_TYPE, p.cid + 1 AS ORDINAL_POSITION FROM main.sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type IN ('table', 'view');"
   +"CREATE TEMP VIEW INFORMATION_SCHEMA_VIEWS AS SELECT 'dbo' AS TABLE_SCHEMA, name AS TABLE_NAME FROM main.sqlite_master WHERE type = 'view';",Db))seed.ExecuteNonQuery();
  Directory.CreateDirectory(Option["folder"]);
  var portal=new HttpListener();portal.Prefixes.Add("http://127.0.0.1:"+Option["traca"]+"/");portal.Start();
  // Mono answers a body without a length itself (411) and hands on its closed response.
  new Thread(()=>{while(true)try{Answer(portal.GetContext());}catch(ObjectDisposedException){}}){IsBackground=true}.Start();
  var listener=new TcpListener(IPAddress.Loopback,int.Parse(Option["sql"]));listener.Start();
  Console.WriteLine("SQL Server (stand-in) on 127.0.0.1,"+Option["sql"]+" · Traça (stand-in) on http://127.0.0.1:"+Option["traca"]+"/");
  while(true){TcpClient client=listener.AcceptTcpClient();new Thread(()=>Serve(client)){IsBackground=true}.Start();}
 }
 static void Answer(HttpListenerContext context){
  int status=200;string text;var request=context.Request;
  using(var body=new MemoryStream()){
   request.InputStream.CopyTo(body);
   string[] lines=Encoding.UTF8.GetString(body.ToArray()).Split(new[]{"\r\n"},StringSplitOptions.RemoveEmptyEntries);
   string path=request.Url.AbsolutePath,name=Path.GetFileName(request.QueryString["fichier"]??"");
   if(request.Headers["Authorization"]!="Bearer "+Option["key"]){status=401;text="Clé d’import refusée.";}
   else if(path=="/api/maf/signal")text="Signal reçu.";
   else if(path!="/api/maf/import"||name.Length==0){status=404;text="Adresse inconnue.";}
   else if(lines.Length==0||Export.Columns(lines[0].Split(';').Select(f=>f.Trim('"')).ToArray()).Any(i=>i<0)){status=422;text="Colonnes manquantes dans le fichier.";}
   else{File.WriteAllBytes(Path.Combine(Option["folder"],DateTime.UtcNow.Ticks+"-"+name),body.ToArray());text=(lines.Length-1)+" lignes reçues.";}
  }
  byte[] answer=Encoding.UTF8.GetBytes(text);context.Response.StatusCode=status;context.Response.ContentType="text/plain; charset=utf-8";context.Response.OutputStream.Write(answer,0,answer.Length);context.Response.Close();
 }
 static void Serve(TcpClient client){
  using(client)using(NetworkStream stream=client.GetStream())try{
   for(byte[] message;(message=Receive(stream,out int type))!=null;){
    // Pre-login: version 15.0.2000 and encryption not supported.
    if(type==0x12)Send(stream,new byte[]{0,0,11,0,6,1,0,17,0,1,0xFF,15,0,7,208,0,0,2});
    else if(type==0x10)Send(stream,Login(message));
    // A batch starts with its headers, whose first 4 bytes are their total length.
    else if(type==0x01){int headers=BitConverter.ToInt32(message,0);Send(stream,Batch(Encoding.Unicode.GetString(message,headers,message.Length-headers)));}
    else if(type==0x06)Send(stream,Tokens(w=>Done(w,0x20,0)));
   }
  }catch(IOException){}
 }
 static bool Fill(Stream stream,byte[] buffer){for(int at=0,n;at<buffer.Length;at+=n)if((n=stream.Read(buffer,at,buffer.Length-at))==0)return false;return true;}
 /// <summary>
 /// The packets of one message, up to the one whose status marks its end.
 /// </summary>
 static byte[] Receive(Stream stream,out int type){
  var message=new MemoryStream();byte[] header=new byte[8];type=0;
  do{if(!Fill(stream,header))return null;type=header[0];byte[] body=new byte[(header[2]<<8|header[3])-8];if(!Fill(stream,body))return null;message.Write(body,0,body.Length);}while((header[1]&1)==0);
  return message.ToArray();
 }
 static void Send(Stream stream,byte[] tokens){
  int at=0,id=1;
  do{int size=Math.Min(4088,tokens.Length-at);bool last=at+size==tokens.Length;
   stream.Write(new byte[]{4,(byte)(last?1:0),(byte)((size+8)>>8),(byte)(size+8),0,0,(byte)id++,0},0,8);stream.Write(tokens,at,size);at+=size;}while(at<tokens.Length);
 }
 static byte[] Tokens(Action<BinaryWriter> write){var bytes=new MemoryStream();using(var writer=new BinaryWriter(bytes))write(writer);return bytes.ToArray();}
 static void Token(BinaryWriter w,byte kind,Action<BinaryWriter> write){byte[] body=Tokens(write);w.Write(kind);w.Write((ushort)body.Length);w.Write(body);}
 static void Text(BinaryWriter w,string text,bool wide){if(wide)w.Write((ushort)text.Length);else w.Write((byte)text.Length);w.Write(Encoding.Unicode.GetBytes(text));}
 static void Done(BinaryWriter w,int status,long rows){w.Write((byte)0xFD);w.Write((ushort)status);w.Write((ushort)0xC1);w.Write(rows);}
 static void Error(BinaryWriter w,int number,byte level,string message){Token(w,0xAA,b=>{b.Write(number);b.Write((byte)1);b.Write(level);Text(b,message,true);Text(b,"maf-stub",false);Text(b,"",false);b.Write(1);});Done(w,2,0);}
 /// <summary>
 /// Login7 holds offsets and lengths (in characters) of its fields; the password's bytes have
 /// their halves swapped and are XORed with 0xA5.
 /// </summary>
 static byte[] Login(byte[] m){
  Func<int,bool,string> field=(at,password)=>Encoding.Unicode.GetString(m.Skip(BitConverter.ToUInt16(m,at)).Take(BitConverter.ToUInt16(m,at+2)*2).Select(b=>password?(byte)((b^0xA5)<<4&0xF0|(b^0xA5)>>4):b).ToArray());
  string user=field(40,false),password=field(44,true),database=field(68,false);if(database.Length==0)database=Option["database"];
  return Tokens(w=>{
   if(user!=Option["user"]||password!=Option["password"])Error(w,18456,14,"Login failed for user '"+user+"'.");
   else if(!database.Equals(Option["database"],StringComparison.OrdinalIgnoreCase))Error(w,4060,11,"Cannot open database \""+database+"\" requested by the login. The login failed.");
   else{
    Token(w,0xE3,b=>{b.Write((byte)1);Text(b,database,false);Text(b,"master",false);});
    Token(w,0xAD,b=>{b.Write((byte)1);b.Write(new byte[]{0x74,0,0,4});Text(b,"MAF SQL stand-in",false);b.Write(new byte[]{15,0,7,208});});
    Done(w,0,0);}
  });
 }
 /// <summary>
 /// Columns declared as integers go as bigint, real numbers as float, the rest as nvarchar(4000).
 /// </summary>
 static byte[] Batch(string sql){
  sql=Regex.Replace(Regex.Replace(sql,@"INFORMATION_SCHEMA\.","INFORMATION_SCHEMA_",RegexOptions.IgnoreCase),@"(\[dbo\]|\bdbo)\.","",RegexOptions.IgnoreCase);
  return Tokens(w=>{try{lock(Db)using(var command=new SqliteCommand(sql,Db))using(var reader=command.ExecuteReader()){
   int[] kinds=Enumerable.Range(0,reader.FieldCount).Select(i=>reader.GetDataTypeName(i).ToUpperInvariant()).Select(t=>t.Contains("INT")?1:Regex.IsMatch(t,"REAL|FLOA|DOUB|DEC|NUM")?2:0).ToArray();
   if(kinds.Length>0){w.Write((byte)0x81);w.Write((ushort)kinds.Length);
    for(int i=0;i<kinds.Length;i++){w.Write(0);w.Write((ushort)1);if(kinds[i]==0){w.Write((byte)0xE7);w.Write((ushort)8000);w.Write(new byte[]{9,4,208,0,52});}else{w.Write((byte)(kinds[i]==1?0x26:0x6D));w.Write((byte)8);}Text(w,reader.GetName(i),false);}}
   long rows=0;
   while(reader.Read()){rows++;w.Write((byte)0xD1);
    for(int i=0;i<kinds.Length;i++){object value=reader.GetValue(i);
     if(kinds[i]==0){if(value is DBNull)w.Write((ushort)0xFFFF);else{byte[] text=Encoding.Unicode.GetBytes(Convert.ToString(value,CultureInfo.InvariantCulture));int size=Math.Min(text.Length,8000);w.Write((ushort)size);w.Write(text,0,size);}}
     else if(value is DBNull)w.Write((byte)0);
     else{w.Write((byte)8);if(kinds[i]==1)w.Write(Convert.ToInt64(value));else w.Write(Convert.ToDouble(value,CultureInfo.InvariantCulture));}}}
   Done(w,0x10,rows);
  }}catch(Exception error){Error(w,50000,16,error.Message);}});
 }
}
}
