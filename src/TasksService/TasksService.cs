/*
 * Hosts the Run object as a Windows service. OnStart constructs Run, which waits for the database
 * and registers the assembly resolver, and then starts it. OnStop stops and drops it. StartDebug
 * and StopDebug let console mode call the protected handlers. The static Log method appends
 * timestamped lines to a daily file in a Log folder under the base directory, and also echoes them
 * to the console in interactive runs.
 */
using System;
using System.ServiceProcess;
using System.IO;

namespace TasksService
{
    public partial class TasksService : ServiceBase
    {
        /// <summary>
        /// Null before start and after stop, and OnStop checks for that.
        /// </summary>
        private Run? _run;

        #region Constructor

        public TasksService()
        {
            InitializeComponent();

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        #endregion

        #region Start / Stop

        /// <summary>
        /// When Run fails, the error is logged, OnStop runs and the exception is rethrown, so the
        /// service does not report a start that failed as running.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                _run = new Run();
                _run.Start();

                Log("--- START ---");
            }
            catch (Exception ex)
            {
                Log($"{ex}");
                // Stops whatever started. _run is null if the Run constructor threw, or set if
                // only Start threw.
                OnStop();
                throw;
            }
        }
        protected override void OnStop()
        {
            try
            {
                // A CannotUnloadAppDomainException from stopping is ignored without a log entry,
                // while other exceptions are logged together with their inner exception.
                if (_run != null)
                {
                    _run.Stop();
                    _run = null;
                }
            }
            catch (Exception ex) when (ex is CannotUnloadAppDomainException)
            {
            }
            catch (Exception ex)
            {
                Log($"{ex}" + (ex.InnerException != null ? $"{ex.InnerException}" : ""));
            }

            // Written even after a failed start, so a failed OnStart shows the error followed by
            // STOP.
            Log("--- STOP ---");
        }

        internal void StartDebug()
        {
            // OnStart does not read its arguments, so null is accepted.
            OnStart(null);
        }
        internal void StopDebug()
        {
            OnStop();
        }

        #endregion

        /// <summary>
        /// ExceptionObject need not be an Exception, so in that case its type name is logged as
        /// well.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception eo)
                Log($"AppDomain: {eo}");
            else
                Log($"AppDomain: {e.ExceptionObject}{Environment.NewLine}{e.ExceptionObject?.GetType().ToString()}");
        }

        #region Logging

        private static readonly string _logDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
        private static readonly DirectoryInfo _dirInfoLog = new DirectoryInfo(_logDirectory);
        /// <summary>
        /// Serializes appends from the service thread and from threads that trigger assembly
        /// resolution.
        /// </summary>
        private static readonly object _logFileLock = new object();

        public static void Log(string text)
        {
            try
            {
                lock (_logFileLock)
                {
                    if (!_dirInfoLog.Exists)
                    {
                        _dirInfoLog.Create();
                    }
                    // The date is read once, so an entry lands in the file of the day of its timestamp.
                    DateTime now = DateTime.Now;
                    // Gives one file per local calendar day, named log_x_ followed by the date in
                    // yyyy-MM-dd form.
                    string filePath = $"{_logDirectory}\\log_x_{now:yyyy-MM-dd}.txt";
                    string textLog = $"[{now:yyyy-MM-dd HH:mm:ss.fff}] {text}{Environment.NewLine}";

                    File.AppendAllText(filePath, textLog);

                    if (Environment.UserInteractive == true)
                        Console.Write(textLog);
                }
            }
            catch (Exception)
            {
                // A failure to write the log propagates to the caller, including callers that are
                // inside their own catch blocks.
                throw;
            }
        }

        #endregion
    }
}
