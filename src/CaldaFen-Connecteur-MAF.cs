/*
 * Starts the connector as the Windows service when --service is among the arguments, or else
 * prepares the working directory and opens the settings window, showing any startup failure in a
 * message box.
 */
using System;
using System.Data.SqlClient;
using System.Net.Http;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CaldaFen.Maf
{
    public class Settings
    {
        public string Server = "192.168.1.130", Database = "productionv50", User = "caldafen_lecture", Password = "", Token = "", Query = "", QueryName = "";
        public int Port = 1433;
        public bool TrustLocalCertificate;
    }
    static class Program
    {
        /// <summary>
        /// Scans the whole array without stopping at a match so that each ServiceController in it
        /// gets disposed, and reports whether any has exactly this case-sensitive service name.
        /// </summary>
        public static bool AnyByName(this ServiceController[] services,string name)
        {
            bool found=false;
            foreach(ServiceController service in services)using(service)if(service.ServiceName==name)found=true;
            return found;
        }
        [STAThread] static void Main(string[] args)
        {
            if(Array.IndexOf(args,"--service")>=0){ServiceBase.Run(new Agent());return;}
            Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
            try{Station.SetupDirectory();Application.Run(new Window());}catch(Exception error){MessageBox.Show(error.GetBaseException().Message,"CaldaFen · démarrage impossible");}
        }
    }
}
