/*
 * Runs a periodic synchronization job, either as a Windows service or interactively from a
 * console. Main builds one TraceSource that writes to a log file beside the executable and to the
 * console, then picks a path. In an interactive session the joined arguments choose install,
 * uninstall or a console run; otherwise the Service wrapper is handed to the service control
 * manager. Both run paths delegate to SynchronizationService, which loads config.xml when
 * constructed and, once Start is called, fires a timer every ten minutes that pushes the
 * configuration into Engine.Instance and calls Synchronize. The installer class registers the
 * executable as an automatically starting service.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using LdapSynchronizationEngine;

namespace TelroNex
{
    public class Program
    {
        public const string ServiceName = "TelroNex";

        private static void Main(string[] args)
        {
            string location = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

            TraceSource traceSource = new System.Diagnostics.TraceSource("DefaultTrace");
            // Clearing drops the default listener, so events reach only the file and console
            // listeners added below.
            traceSource.Listeners.Clear();
            // If the log file cannot be opened, the error is printed and startup goes on; the
            // console listener is still added, so tracing continues there.
            try
            {
                // Append mode with FileShare.ReadWrite lets successive runs add to one log and
                // lets other processes read it while it is open.
                TextWriterTraceListener fileListener = new TextWriterTraceListener(new System.IO.FileStream(System.IO.Path.Combine(location, "TelroNex.log"), System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite));
                fileListener.TraceOutputOptions = TraceOptions.DateTime | TraceOptions.ProcessId | TraceOptions.ThreadId;
                traceSource.Switch = new SourceSwitch("defaultSwitch", "default switch");
                traceSource.Switch.Level = SourceLevels.Information;
                traceSource.Listeners.Add(fileListener);
            }
            catch (Exception ex) 
            {
                Console.WriteLine($"Can not create log file. {ex.ToString()}");
            }            
            ConsoleTraceListener consoleListener = new ConsoleTraceListener();
            consoleListener.TraceOutputOptions = TraceOptions.DateTime | TraceOptions.ProcessId | TraceOptions.ThreadId;
            // The switch is assigned again because the try block may have thrown before setting
            // it, and a TraceSource created without configuration defaults to SourceLevels.Off,
            // which would silence the console listener.
            traceSource.Switch = new SourceSwitch("defaultSwitch", "default switch");
            traceSource.Switch.Level = SourceLevels.Information;
            traceSource.Listeners.Add(consoleListener);            

            // TraceSource flushes its listeners after each event when Trace.AutoFlush is set, so
            // log lines reach the file immediately.
            Trace.AutoFlush = true;

            // Evaluates to null when the attribute is absent, in which case the logged line is
            // just "Version ".
            string version = (Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false) as AssemblyInformationalVersionAttribute[])?.FirstOrDefault()?.InformationalVersion;

            traceSource.TraceEvent(TraceEventType.Information, 8, "Version " + version);

            if (Environment.UserInteractive)
            {
                // Arguments are concatenated before matching, so only a single exact flag selects
                // install or uninstall; for example "--install --x" becomes "--install--x" and,
                // like no arguments at all, falls through to the console run.
                switch (string.Join(string.Empty, args))
                {
                    case "--install":
                        {
                            traceSource.TraceEvent(TraceEventType.Information, 8, "Install service");
                            // InstallHelper runs the installers marked with RunInstaller in this
                            // assembly, which registers the service before it is started.
                            ManagedInstallerClass.InstallHelper(new string[] { Assembly.GetExecutingAssembly().Location });
                            traceSource.TraceEvent(TraceEventType.Information, 8, "Start service");
                            ServiceController controller = new ServiceController(ServiceName);
                            controller.Start();
                            // Blocks without a timeout until the service reports Running.
                            controller.WaitForStatus(ServiceControllerStatus.Running);
                            break;
                        }
                    case "--uninstall":
                        {
                            // Checking the installed services first avoids the exception
                            // ServiceController raises when Status is read for a service that does
                            // not exist.
                            if (!ServiceController.GetServices().Any(s => s.ServiceName == ServiceName))
                            {
                                traceSource.TraceEvent(TraceEventType.Information, 8, "Can not uninstall service. Service not installed.");
                                break;
                            }

                            ServiceController controller = new ServiceController(ServiceName);
                            // A running service is stopped and awaited before the uninstall runs.
                            if (controller.Status != ServiceControllerStatus.Stopped)
                            {
                                traceSource.TraceEvent(TraceEventType.Information, 8, "Stop service");
                                controller.Stop();
                                controller.WaitForStatus(ServiceControllerStatus.Stopped);
                            }

                            traceSource.TraceEvent(TraceEventType.Information, 8, "Uninstall service");
                            ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetExecutingAssembly().Location });
                            break;
                        }
                    default:
                        {
                            traceSource.TraceEvent(TraceEventType.Information, 8, "Start service in console mode");
                            // The constructor throws if config.xml is missing, which ends the
                            // console run before Start.
                            SynchronizationService service = new SynchronizationService(traceSource);
                            service.Start(args);
                            Console.WriteLine("Press any key to stop...");
                            // Keeps the main thread waiting while timer callbacks run on
                            // thread-pool threads; the key is not echoed.
                            Console.ReadKey(true);
                            service.Stop();
                            break;
                        }
                }
            }
            else
            {
                traceSource.TraceEvent(TraceEventType.Information, 8, "Starting service...");
                using (var service = new Service(traceSource))
                {
                    // Run blocks until the service stops, after which the using block disposes the
                    // wrapper.
                    ServiceBase.Run(service);
                }
            }

            traceSource.TraceEvent(TraceEventType.Information, 8, "Exit");
        }

        /// <summary>
        /// Adapts SynchronizationService to the service control manager by forwarding OnStart and
        /// OnStop to Start and Stop.
        /// </summary>
        public class Service : ServiceBase
        {
            private readonly SynchronizationService service;

            public Service(TraceSource traceSource)
            {
                // With AutoLog off, start and stop are recorded only through the shared
                // TraceSource.
                this.AutoLog = false;
                this.CanHandlePowerEvent = true;
                this.CanPauseAndContinue = false;
                this.CanShutdown = true;
                this.ServiceName = Program.ServiceName;

                this.service = new SynchronizationService(traceSource);
            }

            protected override void OnStart(string[] args)
            {
                this.service.Start(args);
            }
            protected override void OnStop()
            {
                this.service.Stop();
            }
        }
    }

    /// <summary>
    /// RunInstaller(true) is what lets ManagedInstallerClass.InstallHelper find and run this
    /// installer.
    /// </summary>
    [RunInstaller(true)]
    public class MyWindowsServiceInstaller : Installer
    {
        public MyWindowsServiceInstaller()
        {
            ServiceProcessInstaller serviceProcessInstaller = new ServiceProcessInstaller();
            ServiceInstaller serviceInstaller = new ServiceInstaller();

            // The service runs under the LocalSystem account.
            serviceProcessInstaller.Account = ServiceAccount.LocalSystem;

            serviceInstaller.DisplayName = Program.ServiceName;
            serviceInstaller.StartType = ServiceStartMode.Automatic;
            serviceInstaller.ServiceName = Program.ServiceName;

            Installers.Add(serviceProcessInstaller);
            Installers.Add(serviceInstaller);
        }
    }

    internal class SynchronizationService
    {
        private readonly EngineConfig config;
        /// <summary>
        /// Used as both the due time and the interval, so the first synchronization runs ten
        /// minutes after Start, not at Start.
        /// </summary>
        private readonly TimeSpan period = TimeSpan.FromMinutes(10);
        private Timer timer;
        /// <summary>
        /// Guards TimerCallback so that only one synchronization runs at a time.
        /// </summary>
        private readonly object syncRoot = new object();
        private readonly TraceSource traceSource;

        public SynchronizationService(TraceSource traceSource)
        {
            if (traceSource == null)
                throw new ArgumentNullException(nameof(traceSource));

            this.traceSource = traceSource;

            traceSource.TraceEvent(TraceEventType.Information, 8, "Loading config");

            var path = Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "config.xml");
            // A missing file is reported as an ApplicationException naming the full path it looked
            // for.
            if (false == File.Exists(path))
            {
                throw new ApplicationException($"Can not found config file '{path}'");
            }

            this.config = EngineConfig.Load(path);

            traceSource.TraceEvent(TraceEventType.Information, 8, "Initialization complete");

            // These ServicePointManager settings are process-wide and restrict later connections
            // through it to TLS 1.2.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        void TimerCallback(object state)
        {
            // TryEnter does not wait, so a tick that arrives while a run is in progress is skipped
            // rather than queued; a run lasting 25 minutes causes the next two ticks to do
            // nothing.
            if (false == Monitor.TryEnter(syncRoot))
                return;

            try
            {
                // All parameters come from the config object loaded once in the constructor, so
                // edits to config.xml take effect only after a restart.
                Engine.Instance.SetLdapConnectionParams(
                    config.LdapServer,
                    config.LdapPort,
                    config.LdapLogin,
                    config.LdapPassword,
                    config.LdapAuthType,
                    config.LdapSsl,
                    config.LdapGC,
                    config.LdapBaseDN);

                Engine.Instance.SetNorvinixConnectionParams(
                    config.NorvinixServer,
                    config.NorvinixLogin,
                    config.NorvinixPassword,
                    config.NorvinixProxySettings);

                Engine.Instance.SetRelations(config.NorvinixLdapRelations);

                Engine.Instance.SetMapping(config.Mapping);

                Engine.Instance.Synchronize(message => traceSource.TraceEvent(TraceEventType.Information, 8, $"Synchronize Engine: {message}"));
            }
            catch(Exception e)
            {
                // Catching every exception keeps a failed run from escaping the thread-pool
                // callback, where it would end the process, and the timer keeps firing.
                traceSource.TraceEvent(TraceEventType.Error, 2, e.ToString());
            }
            finally
            {
                // Reached only after TryEnter succeeded, so the lock is released exactly once per
                // run that entered.
                Monitor.Exit(syncRoot);
            }
        }

        public void Start(string[] args)
        {
            traceSource.TraceEvent(TraceEventType.Information, 8, "Start");
            traceSource.TraceEvent(TraceEventType.Information, 8, $"Synchronization period {this.period}");

            // Callbacks run on thread-pool threads until Stop disposes the timer.
            this.timer = new Timer(TimerCallback, null, period, period);
        }

        public void Stop()
        {
            traceSource.TraceEvent(TraceEventType.Information, 8, "Stop");
            this.timer.Dispose();
        }
    }
}
