/*
 * Hosts the connector as a Windows service. The constructor reads the assembly's file version and
 * builds a ServiceManager that logs to the service's event log. OnStart asks that manager to start
 * the connector, and OnStop calls CloseAndDestroy on it. A start failure is logged as the first
 * line of the exception message, and the service then stops itself. AutoLog is off, so only these
 * explicit entries appear.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using _mivivia_BusinessServiceLibrary;
using System.Reflection;


namespace galbeRa {
    public class Service: ServiceBase {
        private ServiceManager serviceManager = null;
        private System.ComponentModel.IContainer components = null;


        public Service() {
            InitializeComponent();
            AutoLog = false;
            Assembly curAssembly = Assembly.GetExecutingAssembly();
            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(curAssembly.Location);
            string version = versionInfo.FileVersion;
            // GetEventLog sets EventLog.Source here, before any WriteEntry call in OnStart or
            // OnStop needs that source.
            serviceManager = new ServiceManager(new EventLogLogger(GetEventLog()), version);
        }


        protected override void OnStart(string[] args) {
            try {
                EventLog.WriteEntry("Attempt to start service", EventLogEntryType.Information);                
                serviceManager.StartConnectorService(true);                
                EventLog.WriteEntry("Service succesufully started", EventLogEntryType.Information);
            } catch (System.Exception exception) {
                EventLog.WriteEntry(CommonUtils.GetErrorMessageFirstLine(exception.Message), EventLogEntryType.Error);
                // Stop from within OnStart makes the service control manager run OnStop, so
                // CloseAndDestroy is also reached after a failed start.
                Stop();
            }
        }


        protected override void OnStop() {
            EventLog.WriteEntry("Attempt to stop service", EventLogEntryType.Information);
            serviceManager.CloseAndDestroy();            
            EventLog.WriteEntry("Service succesufully stopped", EventLogEntryType.Information);
        }


        private EventLog GetEventLog() {
            EventLog.Source = ConfigurationEntries.cnServiceName;
            // Creating the source needs administrative rights, which the LocalSystem account set
            // by the installer provides. The source is placed in the Application log only when it
            // is not already registered.
            if (!EventLog.SourceExists(EventLog.Source)) EventLog.CreateEventSource(EventLog.Source, "Application");
            return EventLog;
        }


        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        private class EventLogLogger: ServiceManager.Logger {
            private EventLog eventLog;


            public EventLogLogger(EventLog eventLog) {
                this.eventLog = eventLog;
            }


            /// <summary>
            /// The error flag selects the Error entry type; otherwise the entry is written as
            /// Information.
            /// </summary>
            public void Log(bool error, string message) {
                eventLog.WriteEntry(message, error ? EventLogEntryType.Error : EventLogEntryType.Information);
            }
        }


        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service";
        }

        #endregion
    }
}
