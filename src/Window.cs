/*
 * Provides the connector's settings window. Text fields hold the SQL connection and the import
 * key, and buttons run tests, previews, sends and service setup. Button and Run lock the button
 * bar and run each blocking Station call on the thread pool, then write its result to the output
 * box. A 2-second timer drives RefreshHealth, which reads the last-signal file, probes SQL with
 * the saved settings at most about once per 30 seconds and repaints the lamp. cfg carries the
 * chosen query between actions, because no editable field holds it.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CaldaFen.Maf
{
    class Window : Form
    {
        readonly TextBox server=new TextBox(), port=new TextBox(), database=new TextBox(), user=new TextBox(), password=new TextBox(), token=new TextBox(), selected=new TextBox(), output=new TextBox();
        readonly CheckBox trust=new CheckBox();
        readonly FlowLayoutPanel actions=new FlowLayoutPanel();
        readonly LinkLabel connectionLamp=new LinkLabel{AutoSize=true};
        readonly Timer lampTimer=new Timer{Interval=2000};
        readonly PulseLight readLamp=new PulseLight();
        readonly Label readTitle=new Label{AutoSize=true,Anchor=AnchorStyles.Left};
        readonly Label readDetails=new Label{AutoSize=true,ForeColor=Color.FromArgb(64,83,72)};
        string monitoredSource,monitoredDatabase;
        /// <summary>
        /// Null means the SQL state is unknown: no probe yet, no saved password, or the monitored
        /// source has changed.
        /// </summary>
        bool? sqlReachable;
        /// <summary>
        /// Stops a timer tick from starting a second probe while an earlier one is still awaiting
        /// its SQL test.
        /// </summary>
        bool probePending;
        DateTime lastProbe;
        Settings cfg;
        public Window()
        {
            Text="CaldaFen Traça · Connecteur MAF 1.4";
            BackColor=Color.White;Font=new Font("Segoe UI",10);StartPosition=FormStartPosition.CenterScreen;MinimumSize=new Size(580,580);Size=new Size(730,775);
            // The table grows one auto-sized row per AddWide or AddField call, so rows appear in
            // the order of these calls.
            var host=new Panel{Dock=DockStyle.Fill,AutoScroll=true};var panel=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=2,Padding=new Padding(18)};panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,160));panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));host.Controls.Add(panel);Controls.Add(host);
            var title=new Label{Text="Connecteur MAF",Font=new Font("Segoe UI",19,FontStyle.Bold),ForeColor=Color.FromArgb(30,92,58),AutoSize=true};AddWide(panel,title);AddWide(panel,new Label{Text="Archivage des résultats MAF dans Traça toutes les 10 minutes.",AutoSize=true});AddReadIndicator(panel);AddWide(panel,connectionLamp);
            connectionLamp.LinkClicked += delegate { Process.Start(new ProcessStartInfo("https://portail-traca.example/workspace.html#connexion-maf") { UseShellExecute = true }); };
            Shown += delegate { RefreshHealth(); };
            lampTimer.Tick += delegate { RefreshHealth(); };lampTimer.Start();FormClosed += delegate { lampTimer.Dispose(); };
            // Query and QueryName live only in cfg; Input copies them into every Settings it
            // builds.
            cfg=Station.Load();Station.MigrateWindowSettings(cfg);
            AddField(panel,"Serveur SQL",server,cfg.Server);AddField(panel,"Port TCP",port,cfg.Port.ToString());AddField(panel,"Base de données",database,cfg.Database);AddField(panel,"Utilisateur SQL",user,cfg.User);password.UseSystemPasswordChar=true;token.UseSystemPasswordChar=true;AddField(panel,"Mot de passe SQL",password,cfg.Password);trust.AutoSize=true;trust.Text="Accepter le certificat interne de ce serveur SQL";trust.Checked=cfg.TrustLocalCertificate;AddWide(panel,trust);AddField(panel,"Clé d’import Traça",token,cfg.Token);
            var help=new LinkLabel{Text="Obtenir la clé dans Traça › Importer le CSV › Connecteur MAF",AutoSize=true};help.LinkClicked+=delegate{Process.Start(new ProcessStartInfo("https://portail-traca.example/workspace.html"){UseShellExecute=true});};AddWide(panel,help);
            AddField(panel,"Source de l’export",selected,string.IsNullOrEmpty(cfg.QueryName)?"Détecter une vue MAF compatible":cfg.QueryName);selected.ReadOnly=true;
            actions.Dock=DockStyle.Fill;actions.AutoSize=true;actions.WrapContents=true;actions.Margin=new Padding(0,10,0,8);AddWide(panel,actions);
            // Input runs on the UI thread before Run, because the worker thread must not read the
            // text boxes.
            Button("Tester la connexion",async delegate{Settings c=Input();await Run(()=>Station.Test(c));});
            Button("Choisir le fichier SQL",ChooseSql);
            Button("Aperçu sans envoi",Preview);
            // UseStandard changes cfg in place, so the standard query is shown and used by the
            // preview but is only saved later, by Enregistrer or a send.
            Button("Historique MAF · 3 ans",async delegate{Station.UseStandard(cfg);selected.Text=cfg.QueryName;await Preview();});
            // The report path is quoted so that a folder with spaces still reaches notepad as one
            // argument.
            Button("Anomalies de l’aperçu",async delegate{string report=Station.FileAt("anomalies-apercu.txt");if(File.Exists(report))Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"notepad.exe"),"\""+report+"\""){UseShellExecute=false});else ShowText("Lancer d’abord un aperçu des palox depuis 500000.");});
            Button("Diagnostic des colonnes",Diagnostic);
            Button("Enregistrer",async delegate{Station.Save(Input());ShowText("Paramètres enregistrés sur ce poste.");});
            // Ready validates port, query and token first, and the settings are saved before the
            // send, so a failed send still keeps them.
            Button("Envoyer maintenant",async delegate{Settings c=Ready();Station.Save(c);await Run(()=>{string r=Station.Sync(c);Station.Record(r);return r;});});
            Button("Activer le service",Enable);
            Button("Désactiver le service",Disable);
            Button("Voir le journal",async delegate{ShowText(Status()+"\r\n"+(File.Exists(Station.FileAt("journal.txt"))?File.ReadAllText(Station.FileAt("journal.txt")):"Aucun envoi enregistré."));});
            output.Multiline=true;output.ReadOnly=true;output.ScrollBars=ScrollBars.Vertical;output.Height=130;output.Dock=DockStyle.Fill;AddWide(panel,output);
            ShowText(Status());
        }
        /// <summary>
        /// Parses the last-signal file with RoundtripKind and compares its UTC ticks with now over
        /// a 3-minute window. A missing or unparseable file gives the grey waiting text, an
        /// IOException gives grey unavailable, and only a recent signal returns true.
        /// </summary>
        bool UpdateConnectionLamp(){
            string file=Station.FileAt("dernier-signal-utc.txt");
            try{
                DateTime last;
                if(!File.Exists(file)||!DateTime.TryParse(File.ReadAllText(file),null,System.Globalization.DateTimeStyles.RoundtripKind,out last)){
                    connectionLamp.LinkColor=Color.DimGray;connectionLamp.Text="●  Traça · en attente du premier signal  ›  Historique";return false;
                }
                bool online=MafHealth.Recent(last.ToUniversalTime().Ticks,DateTime.UtcNow,TimeSpan.FromMinutes(3));
                connectionLamp.LinkColor=online?Color.DarkGreen:Color.Firebrick;
                connectionLamp.Text="●  Traça · "+(online?"en ligne":"signal perdu")+" · dernier signal à "+last.ToLocalTime().ToString("HH:mm:ss")+"  ›  Historique";
                return online;
            }catch(IOException){
                connectionLamp.LinkColor=Color.DimGray;connectionLamp.Text="●  Traça · état indisponible  ›  Historique";return false;
            }
        }
        void PaintHealth(bool tracaOnline){
            MafPass last=monitoredSource==null?null:Station.LastPass(monitoredSource);
            var now=DateTime.UtcNow;var status=ServiceState();
            // A probe result counts for 55 seconds only; after that reachability is passed as
            // unknown.
            bool? reachable=MafHealth.Recent(lastProbe.Ticks,now,TimeSpan.FromSeconds(55))?sqlReachable:null;
            var health=MafHealth.Evaluate(status==ServiceControllerStatus.Running,reachable,tracaOnline,last,now);
            readTitle.Text=health.Title;
            readDetails.Text=(monitoredDatabase==null?"":monitoredDatabase+" · ")+MafHealth.LastReadLabel(last);
            // The lamp animates only while the form is visible and not minimized.
            readLamp.ShowTone(health.Tone,Visible&&WindowState!=FormWindowState.Minimized);
        }
        /// <summary>
        /// Called on Shown and every 2 seconds. A hidden or minimized window just gets a still grey
        /// lamp. With a probe pending or under 30 seconds old only a repaint happens; otherwise the
        /// saved settings, not the unsaved fields, are tested on the thread pool.
        /// </summary>
        async void RefreshHealth(){
            if(!Visible||WindowState==FormWindowState.Minimized){readLamp.ShowTone(HealthTone.Waiting,false);return;}
            bool online=UpdateConnectionLamp();
            bool probeFresh=MafHealth.Recent(lastProbe.Ticks,DateTime.UtcNow,TimeSpan.FromSeconds(30));
            if(probePending||probeFresh){PaintHealth(online);return;}
            probePending=true;
            try{
                Settings saved=Station.Load();string source=Station.SourceId(saved);
                // A result from a different source must not be shown for the new one.
                if(source!=monitoredSource)sqlReachable=null;
                // Painting before the await shows the new database name while the test is still
                // running.
                monitoredSource=source;monitoredDatabase=saved.Database;PaintHealth(online);
                if(String.IsNullOrWhiteSpace(saved.Password))sqlReachable=null;
                else{
                    await Task.Run(delegate{return Station.Test(saved);});
                    sqlReachable=true;
                }
            }catch(Exception){
                // Any failure of the load or the test marks SQL unreachable instead of escaping
                // this async void method.
                sqlReachable=false;
            }finally{
                lastProbe=DateTime.UtcNow;probePending=false;
            }
            // The form can close during the await, so controls are touched again only if it still
            // exists.
            if(!IsDisposed&&!Disposing)PaintHealth(UpdateConnectionLamp());
        }
        void AddReadIndicator(TableLayoutPanel page){
            var row=new TableLayoutPanel{AutoSize=true,Dock=DockStyle.Fill,ColumnCount=2,RowCount=2,BackColor=Color.FromArgb(245,249,246),Padding=new Padding(6),Margin=new Padding(0,5,0,3)};
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            readTitle.Font=new Font(Font,FontStyle.Bold);readTitle.Text="Vérification de la connexion SQL…";
            readDetails.MaximumSize=new Size(430,0);readDetails.Text="En attente des résultats MAF";
            row.Controls.Add(readLamp,0,0);row.SetRowSpan(readLamp,2);
            row.Controls.Add(readTitle,1,0);row.Controls.Add(readDetails,1,1);
            AddWide(page,row);
        }
        /// <summary>
        /// RowCount++ returns the old count: on an empty panel the first call returns row 0 and
        /// leaves RowCount at 1.
        /// </summary>
        static int Row(TableLayoutPanel panel){int row=panel.RowCount++;panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));return row;}
        static void AddWide(TableLayoutPanel p,Control c){int row=Row(p);p.Controls.Add(c,0,row);p.SetColumnSpan(c,2);}
        static void AddField(TableLayoutPanel p,string label,TextBox c,string value){int row=Row(p);p.Controls.Add(new Label{Text=label,AutoSize=true,Anchor=AnchorStyles.Left},0,row);c.Text=value;c.Dock=DockStyle.Fill;p.Controls.Add(c,1,row);}
        /// <summary>
        /// The whole button bar is disabled while a handler runs so that actions cannot overlap;
        /// any exception is shown as an Échec line, and the bar is re-enabled in finally.
        /// </summary>
        void Button(string label,Func<Task> handler){var button=new Button{Text=label,AutoSize=true,Padding=new Padding(5,3,5,3)};actions.Controls.Add(button);button.Click+=async delegate{actions.Enabled=false;try{await handler();}catch(Exception error){ShowText("Échec · "+error.GetBaseException().Message);}finally{actions.Enabled=true;}};}
        void ShowText(string value){output.Text=value.Trim();output.SelectionStart=output.TextLength;output.ScrollToCaret();}
        /// <summary>
        /// The action runs on the thread pool, so it must not touch any control; only its returned
        /// string reaches the output box.
        /// </summary>
        async Task Run(Func<string> action){ShowText("Vérification en cours…");ShowText(await Task.Run(action));}
        /// <summary>
        /// The port must parse and lie in 1–65535, so "0" or "70000" throws. Every text field is
        /// trimmed except the password.
        /// </summary>
        Settings Input(){int p;if(!Int32.TryParse(port.Text,out p)||p<1||p>65535)throw new InvalidDataException("Port TCP invalide.");return new Settings{Server=server.Text.Trim(),Port=p,Database=database.Text.Trim(),User=user.Text.Trim(),Password=password.Text,Token=token.Text.Trim(),TrustLocalCertificate=trust.Checked,Query=cfg.Query,QueryName=cfg.QueryName};}
        Settings Ready(){Settings c=Input();if(String.IsNullOrWhiteSpace(c.Query))throw new InvalidDataException("Faire l’aperçu pour identifier la vue ou choisir le fichier SQL de l’export.");if(String.IsNullOrWhiteSpace(c.Token))throw new InvalidDataException("Renseigner la clé d’import Traça.");return c;}
        /// <summary>
        /// Strict UTF-8 throws on invalid bytes, and the file is then reread as code page 1252. The
        /// dialog is synchronous, so a completed task is returned to fit Button.
        /// </summary>
        Task ChooseSql(){using(var o=new OpenFileDialog{Filter="Requête SQL (*.sql)|*.sql",Title="Requête de lecture de l’export des palox MAF"}){if(o.ShowDialog(this)==DialogResult.OK){string text;try{text=File.ReadAllText(o.FileName,new UTF8Encoding(false,true));}catch(DecoderFallbackException){text=File.ReadAllText(o.FileName,Encoding.GetEncoding(1252));}cfg.Query=Export.ReadQuery(text);cfg.QueryName=Path.GetFileName(o.FileName);selected.Text=cfg.QueryName;ShowText("Requête chargée. L’aperçu permet de vérifier les palox avant le premier envoi.");}}return Task.CompletedTask;}
        /// <summary>
        /// count, sample and used are set inside the worker lambda and read only after the await.
        /// With no query configured yet, the source the read used becomes cfg's Query and QueryName
        /// until the next save.
        /// </summary>
        async Task Preview(){Settings c=Input();if(Station.IsStandard(c.Query)){await Run(()=>Station.PreviewStandard(c));output.SelectionStart=0;output.ScrollToCaret();return;}int count=0;string sample="";string used="";await Run(()=>{byte[] content=Station.Read(c,out count,out sample,out used);return used+"\r\n"+count+" lignes · "+content.Length+" octets · aucun envoi\r\nCode · Lot · Producteur · Variété · Article · Poids\r\n"+sample;});if(String.IsNullOrWhiteSpace(c.Query)){cfg.Query=used;cfg.QueryName=used;selected.Text=used;}}
        /// <summary>
        /// The column list is written as UTF-8 with a byte order mark.
        /// </summary>
        async Task Diagnostic(){using(var d=new SaveFileDialog{FileName="Colonnes-MAF.tsv",Filter="Liste de colonnes (*.tsv)|*.tsv"}){if(d.ShowDialog(this)==DialogResult.OK){Settings c=Input();string file=d.FileName;await Run(()=>{File.WriteAllText(file,Station.Schema(c),new UTF8Encoding(true));return "Diagnostic enregistré. Il contient uniquement les noms de tables, de colonnes et leurs types.";});}}}
        /// <summary>
        /// Returns null when the service is missing or cannot be queried, which Status and
        /// PaintHealth show as not installed or not running.
        /// </summary>
        static ServiceControllerStatus? ServiceState(){using(var service=new ServiceController("CaldaFenMafTraca")){try{return service.Status;}catch(InvalidOperationException){return null;}catch(System.ComponentModel.Win32Exception){return null;}catch(NotImplementedException){return null;}}}
        static string Status(){var state=ServiceState();return state==null?"Service automatique · indisponible ou pas encore installé.":"Service automatique · "+(state==ServiceControllerStatus.Running?"en marche":"arrêté");}
        /// <summary>
        /// Runs sc.exe without a window and reads all of its output before waiting, so a full pipe
        /// cannot block the wait; a non-zero exit code throws with that output.
        /// </summary>
        static void Sc(string arguments)
        {
            var psi=new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"sc.exe"),arguments){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true};
            using(var process=Process.Start(psi)){string output=process.StandardOutput.ReadToEnd();process.WaitForExit();if(process.ExitCode!=0)throw new IOException("Service Windows · "+output.Trim());}
        }
        async Task Enable(){Settings c=Ready();if(MessageBox.Show(this,"Activer l’archivage automatique MAF toutes les 10 minutes, même sans session ouverte ?","Activer le connecteur",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;await Run(()=>
        {
            // The query is read once as a check before anything is saved or installed, so a
            // failing source stops activation early.
            if(Station.IsStandard(c.Query))Station.PreviewStandard(c);else{int count;string sample,used;Station.Read(c,out count,out sample,out used);}Station.Save(c);
            string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"CaldaFen","Connecteur MAF");Directory.CreateDirectory(folder);string target=Path.Combine(folder,"CaldaFen-Connecteur-MAF.exe");string source=Application.ExecutablePath;
            // A running service is stopped before the copy, as its executable would otherwise be
            // in use. The copy is skipped when already running from Program Files. The target path
            // is wrapped in escaped quotes in binPath because that folder contains a space. A new
            // service runs as LocalService with --service and starts automatically, and the start
            // waits up to 30 seconds.
            using(var service=new ServiceController("CaldaFenMafTraca")){bool installed=Program.AnyByName(ServiceController.GetServices(),"CaldaFenMafTraca");if(installed&&service.Status!=ServiceControllerStatus.Stopped){service.Stop();service.WaitForStatus(ServiceControllerStatus.Stopped,TimeSpan.FromSeconds(35));}if(!String.Equals(source,target,StringComparison.OrdinalIgnoreCase))File.Copy(source,target,true);if(!installed)Sc("create CaldaFenMafTraca binPath= \"\\\""+target+"\\\" --service\" start= auto obj= \"NT AUTHORITY\\LocalService\" DisplayName= \"CaldaFen - Connecteur MAF\"");else Sc("config CaldaFenMafTraca start= auto");service.Start();service.WaitForStatus(ServiceControllerStatus.Running,TimeSpan.FromSeconds(30));}
            return "Service activé. Le premier envoi démarre maintenant. Consulter « Voir le journal » pour son bilan.";
        });}
        /// <summary>
        /// The start type is set to disabled before stopping, so an automatic restart cannot bring
        /// the service back; if it is not installed, only a message is returned.
        /// </summary>
        async Task Disable(){await Run(()=>{using(var service=new ServiceController("CaldaFenMafTraca")){if(!Program.AnyByName(ServiceController.GetServices(),"CaldaFenMafTraca"))return "Le service n’est pas installé.";Sc("config CaldaFenMafTraca start= disabled");if(service.Status!=ServiceControllerStatus.Stopped){service.Stop();service.WaitForStatus(ServiceControllerStatus.Stopped,TimeSpan.FromSeconds(35));}}return "Service automatique désactivé.";});}
    }
}
