/*
 * Entry point that picks how the service runs from a single command-line switch. A first argument
 * of two or more characters starting with - or / is lowercased and matched against install/i,
 * uninstall/u or console/c. Install and uninstall go through SelfInstaller and exit, while console
 * runs CMLService in the foreground. Anything else, including no arguments, extra arguments or an
 * unknown switch, falls through to RunService.
 */
using System;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;

namespace CMLWindowsService
{
    /// <summary>
    /// Загрузка службы
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            if (args != null)
            {
                if (args.Length == 1)
                {
                    // Requiring more than one character guarantees Substring(1) is non-empty, so a
                    // lone - or / is ignored.
                    if (args[0].Length > 1)
                    {
                        if (args[0][0] == '-' || args[0][0] == '/')
                        {
                            // An unmatched switch leaves this block without returning and reaches
                            // RunService below.
                            switch (args[0].Substring(1).ToLower())
                            {
                                case "install":
                                case "i":
                                    SelfInstaller.InstallService();
                                    return;

                                case "uninstall":
                                case "u":
                                    SelfInstaller.UninstallService();
                                    return;

                                case "console":
                                case "c":
                                    {
                                        ServiceBase[] servicesToRun;

                                        servicesToRun = new ServiceBase[] 
                                        { 
                                            new CMLService() 
                                        };

                                        RunInteractive(servicesToRun);
                                    }
                                    return;
                            }
                        }
                    }
                }
            }

            // Если аргументы не переданы, то считается, что служба
            // загружена администратором через менеджер Service Control Manager
            RunService();
        }


        /// <summary>
        /// Загрузить приложение, как службу
        /// </summary>
        static void RunService()
        {
            ServiceBase[] servicesToRun;

            servicesToRun = new ServiceBase[] 
            { 
                new CMLService() 
            };

            // ServiceBase.Run cannot attach to the Service Control Manager from a process started
            // by hand, so an interactive session gets the console runner instead.
            if (Environment.UserInteractive)
            {
                RunInteractive(servicesToRun);
            }
            else
            {
                ServiceBase.Run(servicesToRun);
            }
        }

        static void RunInteractive(ServiceBase[] servicesToRun)
        {
            Console.WriteLine("Services running in interactive mode.");
            Console.WriteLine();

            // OnStart and OnStop are protected, so they are called through reflection with
            // NonPublic binding; OnStart gets an empty argument array, as when the service starts
            // with no parameters.
            MethodInfo onStartMethod = typeof(ServiceBase).GetMethod("OnStart",
                BindingFlags.Instance | BindingFlags.NonPublic);

            foreach (ServiceBase service in servicesToRun)
            {
                Console.Write("Starting {0}...", service.ServiceName);
                onStartMethod.Invoke(service, new object[] { new string[] { } });
                Console.Write("Started");
            }

            Console.WriteLine();
            Console.WriteLine();
            Console.WriteLine("Press any key to stop the services and end the process...");
            // Blocks until a key is pressed; only then is OnStop called on each service, in the
            // order they were started.
            Console.ReadKey();
            Console.WriteLine();

            MethodInfo onStopMethod = typeof(ServiceBase).GetMethod("OnStop",
                BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (ServiceBase service in servicesToRun)
            {
                Console.Write("Stopping {0}...", service.ServiceName);
                // OnStop takes no parameters, hence the null argument array.
                onStopMethod.Invoke(service, null);
                Console.WriteLine("Stopped");
            }

            Console.WriteLine("All services stopped.");

            // Keep the console alive for a second to allow the user to see the message.
            Thread.Sleep(1000);
        }
    }
}
