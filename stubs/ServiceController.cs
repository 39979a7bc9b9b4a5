// Stand-in for System.ServiceProcess.ServiceController, which Mono leaves unimplemented on Linux.
// Compiled into TasksService.exe only off Windows. A service counts as Running while
// <temp dir>/<service name>.pid holds the id of a live process, else as Stopped.
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    public class ServiceController : IDisposable
    {
        private readonly string _name;

        #region Constructor

        public ServiceController(string name)
        {
            _name = name;
        }

        #endregion

        /// <summary>
        /// Polls until the service has the wanted status; throws TimeoutException once the timeout has passed.
        /// </summary>
        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime limit = DateTime.UtcNow + timeout;

            ServiceControllerStatus Status()
            {
                try
                {
                    string pidFile = Path.Combine(Path.GetTempPath(), _name + ".pid");
                    if (File.Exists(pidFile) && !Process.GetProcessById(int.Parse(File.ReadAllText(pidFile).Trim())).HasExited)
                        return ServiceControllerStatus.Running;
                }
                catch (Exception)
                {
                }

                return ServiceControllerStatus.Stopped;
            }

            while (Status() != desiredStatus)
            {
                if (DateTime.UtcNow >= limit)
                    throw new TimeoutException($"Serviciul {_name} nu a ajuns in starea {desiredStatus} in {timeout}.");

                Thread.Sleep(250);
            }
        }

        public void Dispose()
        {
        }
    }
}
