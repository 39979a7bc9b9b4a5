/*
 * Chooses how the process runs. When started from a console with arguments, it installs or
 * uninstalls the service. From a console with no arguments, it runs the service in the console
 * until a key is pressed. Otherwise it hands a new TasksService to the Service Control Manager.
 */
using System;
using System.Configuration.Install;
using System.ServiceProcess;

namespace TasksService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            // run from console
            if (Environment.UserInteractive)
            {
                if (args.Length > 0)
                {
                    // The arguments are joined with no separator, so only a single "-install" or
                    // "-uninstall" matches. Pieces that join into one of them, such as "-in"
                    // "stall", also match. Any other argument does nothing, and the process exits.
                    switch (string.Concat(args))
                    {
                        case "-install":
                            // Runs the [RunInstaller] installers in the assembly that holds
                            // ProjectInstaller; "/u" uninstalls.
                            ManagedInstallerClass.InstallHelper(new string[] { typeof(TasksLib.ProjectInstaller).Assembly.Location });
                            break;
                        case "-uninstall":
                            ManagedInstallerClass.InstallHelper(new string[] { "/u", typeof(TasksLib.ProjectInstaller).Assembly.Location });
                            break;
                    }
                }
                else
                {
                    RunInteractive();
                }
            }
            else
            {
                // run as service
                ServiceBase.Run([new TasksService()]);
            }
        }

        /// <summary>
        /// StartDebug runs OnStart with null arguments, and StopDebug runs OnStop. If OnStart
        /// throws, the exception leaves Main before the key prompt is reached.
        /// </summary>
        private static void RunInteractive()
        {
            Console.WriteLine("Service running in interactive mode.");
            Console.WriteLine("Press any key to stop the service and end the process...");

            TasksService tasksService = new TasksService();
            tasksService.StartDebug();

            Console.ReadKey();

            tasksService.StopDebug();
        }
    }
}
