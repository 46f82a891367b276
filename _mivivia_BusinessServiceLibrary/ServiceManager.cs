/*
 * Starts and supervises the connector. It loads the database settings, registers itself with
 * PublicServiceManager and runs the PublicServiceManager tunnel either on a background thread or
 * on the caller's thread. It then checks for the updater once at start and again every 24 hours.
 * Log output goes through the injected Logger, whose error flag separates errors from ordinary
 * messages.
 */
namespace _mivivia_BusinessServiceLibrary
{
    using System.Reflection;
    using System.ServiceModel;
    using System.Threading;

    public class ServiceManager
    {
        private System.Timers.Timer timer;
        private string version;
        private ServiceHost serviceHost = null;
        private Logger logger = null;

        public ServiceManager(Logger logger, string version = null)
        {
            this.logger = logger;
            this.version = version;
        }

        public void StartConnectorService(bool RunAsync)
        {
            ConfigurationManager.LoadDbcRec(false, true, true);
            PublicServiceManager.RegisterIBusinessConnector(this);

            if (RunAsync)
            {
                // A background thread does not keep the process alive; in synchronous mode the
                // update check and the timer start only after MakeOprTunel returns.
                Thread t = new Thread(new ParameterizedThreadStart(MakeOprTunel));
                t.IsBackground = true;
                t.Start(this);
            }
            else
            {
                MakeOprTunel(this);
            }

            CheckUpdate();

            timer = new System.Timers.Timer();
            // 60 × 60 × 1000 × 24 = 86,400,000 ms, one day; Elapsed is raised on a thread-pool
            // thread.
            timer.Interval = 60 * 60 * 1000 * 24;
            timer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Elapsed);
            timer.Start();

            LogMessage("start");
        }

        private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            CheckUpdate();
        }

        private void CheckUpdate()
        {
            LogMessage("Update check");

            ProcessUtil pu = new ProcessUtil();

            string loc = Assembly.GetEntryAssembly().Location;
            string aDir = System.IO.Path.GetDirectoryName(loc);

            string target = aDir + @"\_mivivia_BusinessUpdate.exe";
            var processes = System.Diagnostics.Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(target));

            // The updater is launched only when no process with its file name is running, so
            // repeated checks don't start a second copy.
            if (processes.Length == 0)
            {
                TDBCRec dbc = ConfigurationManager.LoadDbcRec(false, true, true);
                // Appends source type, source identifier and version, separated by spaces, to the
                // executable path; a null version leaves the command line ending in a space.
                target = target + " " + dbc.SourceType + " " + dbc.SourceIdent + " " + this.version;
                LogMessage(target);
                pu.createProcess(target);
            }
        }

        public void LogError(string ErrorMessage)
        {
            if (!string.IsNullOrEmpty(ErrorMessage))
            {
                logger.Log(true, ErrorMessage);
            }
        }

        public void LogMessage(string Message)
        {
            if (!string.IsNullOrEmpty(Message))
            {
                logger.Log(false, Message);
            }
        }

        public void LogDiagnosticInformation()
        {
            if (logger != null)
            {
                logger.Log(false, ConfigurationManager.GetDiagnosticInformation());
            }
        }

        public void CloseAndDestroy()
        {
            if (serviceHost != null)
            {
                serviceHost.Close();
                serviceHost = null;
            }

            if (timer != null)
            {
                // Disabling the timer stops further daily update checks.
                timer.Enabled = false;
            }
        }

        private string GetiBusinessVersion()
        {
            return PublicServiceManager.GetiBusinessVersion();
        }

        private void MakeOprTunel(object manager)
        {
            PublicServiceManager.MakeOprTunel((ServiceManager)manager);
        }

        public interface Logger
		{
			void Log(bool error, string message);
		}
    }
}
