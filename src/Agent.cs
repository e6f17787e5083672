/*
 * Runs as a Windows service with two timers started at OnStart: every minute it sends a heartbeat
 * built from Station.Load() and stamps the UTC time into a file, and every ten minutes it runs
 * Station.Sync and records the outcome. Each callback has its own interlocked flag, so a tick that
 * arrives while the previous one still runs returns at once.
 */
using System;
using System.Data;
using System.ServiceProcess;
using System.Threading;

namespace CaldaFen.Maf {
class Agent:ServiceBase {
 Timer timer,presence;
 int running;
 int reporting;
 bool signalFailed;
 public Agent(){ServiceName = "CaldaFenMafTraca";AutoLog=false;}
 protected override void OnStart(string[] args){
  presence=new Timer(ReportPresence, null, TimeSpan.Zero, TimeSpan.FromMinutes(1));
  timer=new Timer(Tick, null, TimeSpan.Zero, TimeSpan.FromMinutes(10));
 }
 void ReportPresence(object state){
  // Le signal part toutes les minutes, indépendamment de l'arrivée des palox.
  if(Interlocked.Exchange(ref reporting,1)!=0)return;
  try{
   Station.SendHeartbeat(Station.Load());
   Station.Atomic(Station.FileAt("dernier-signal-utc.txt"),System.Text.Encoding.UTF8.GetBytes(DateTime.UtcNow.ToString("o")));
   if(signalFailed)Station.Record("Signal de connexion à Traça rétabli.");
   signalFailed=false;
  }catch(Exception error){
   // signalFailed makes only the switch between failure and recovery get recorded, not every
   // failing minute.
   if(!signalFailed)Station.Record("Signal de connexion à Traça en échec · "+error.GetBaseException().Message);
   signalFailed=true;
  }finally{
   Volatile.Write(ref reporting,0);
  }
 }
 void Tick(object state){
  if(Interlocked.Exchange(ref running,1)!=0)return;
  try{Station.Record(Station.Sync(Station.Load()));}
  catch(Exception error){Station.Record("Échec · "+error.GetBaseException().Message);}
 finally{Volatile.Write(ref running,0);}
 }
 protected override void OnStop(){if(timer!=null)timer.Dispose();if(presence!=null)presence.Dispose();}
}
}
