/*
 * Reinstalls and starts a Windows service from the MTS_API.exe that sits beside this program. Main
 * first checks for the Administrator role; without it, it relaunches MTS_API_Install.exe elevated
 * and exits at once. With it, it stops and deletes any service of the same name through sc
 * commands run by cmd.exe, creates the service again with automatic start, and then starts it
 * through ServiceController. Any exception from these steps reaches the catch in Main, which
 * prints it.
 */
using System;
using System.Linq;
using System.Threading;

using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Collections;
using System.Configuration.Install;
using System.Security.Principal;
using System.ServiceProcess;

namespace MTS_API_Install
{
    class Program
    {
        /// <summary>
        /// Service key passed to sc stop, sc delete, ExistsService and startService; the sc create
        /// command spells the same name out in its string.
        /// </summary>
        private static string serviceName = "MTS_API";

        static void Main(string[] args)
        {
            if (!IsRunAsAdministrator())
            {
                // The elevated copy gets no arguments, and this process returns without waiting
                // for it, so the elevated copy does all the work.
                var name = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "MTS_API_Install.exe");
                ExecNewProcessAsAdmin(name, null);
                return;
            }

            var mtsApi = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "MTS_API.exe");
            // Any failure in the three steps is printed, and left visible as on success.
            try
            {
                UninstallOlderService();

                InstallService(mtsApi);

                startService(serviceName);

                Thread.Sleep(4000);
            }
            catch (Exception e)
            {
                System.Console.WriteLine("Failed: " + e.Message);
                Thread.Sleep(4000);
            }
        }

        /// <summary>
        /// Any exception while reading the Windows identity prints a hint and counts as not being
        /// an administrator, which makes Main try the elevated relaunch.
        /// </summary>
        private static bool IsRunAsAdministrator()
        {
            try
            {
                WindowsIdentity wi = WindowsIdentity.GetCurrent();
                WindowsPrincipal wp = new WindowsPrincipal(wi);
                return wp.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (Exception)
            {
                System.Console.WriteLine("Please run this application as Administrator");
                return false;
            }
        }

        /// <summary>
        /// The runas verb takes effect only with shell execute, which a new ProcessStartInfo uses
        /// by default here. If the user declines the elevation prompt, Process.Start throws; the
        /// empty catch turns that into a silent return, and Main then exits.
        /// </summary>
        private static void ExecNewProcessAsAdmin(string fileName, string arguments)
        {
            var processInfo = new ProcessStartInfo(fileName, arguments);

            // The following properties run the new process as administrator
            processInfo.Verb = "runas";

            // Start the new process
            try
            {
                Process.Start(processInfo);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs the command through cmd /C and returns its captured standard output. A null or
        /// empty command returns "" without starting anything, and an exception while starting or
        /// reading returns null. A seconds value of 0 waits with no limit; any other value goes to
        /// WaitForExit, which counts in milliseconds. Every caller here passes 0 and ignores the
        /// result.
        /// </summary>
        private static string Execute(string command, int seconds)
        {
            string result = "";
            if (command != null && !command.Equals(""))
            {
                Process process = new Process();
                ProcessStartInfo processStartInfo = new ProcessStartInfo();
                processStartInfo.FileName = "cmd.exe";
                processStartInfo.Arguments = "/C " + command;
                processStartInfo.UseShellExecute = false;
                processStartInfo.RedirectStandardInput = false;
                processStartInfo.RedirectStandardOutput = true;
                processStartInfo.CreateNoWindow = true;
                processStartInfo.Verb = "runas";
                process.StartInfo = processStartInfo;
                try
                {
                    if (process.Start())
                    {
                        if (seconds == 0)
                        {
                            process.WaitForExit(); // Waits here for the process to exit.
                        }
                        else
                        {
                            process.WaitForExit(seconds);
                        }
                        result = process.StandardOutput.ReadToEnd();
                    }
                }
                catch (Exception)
                {
                    result = null;
                }
                finally
                {
                    if (process != null)
                    {
                        // Close frees the process handle only; it does not end the child.
                        process.Close();
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Compares against each installed service's key name, not its display name, ignoring case,
        /// so "mts_api" matches MTS_API.
        /// </summary>
        private static bool ExistsService(string serviceName) {
            ServiceController[] services = ServiceController.GetServices();

            foreach (ServiceController service in services)
                if (service.ServiceName.Equals(serviceName, StringComparison.InvariantCultureIgnoreCase))
                    return true;

            return false;
        }

        private static void UninstallOlderService()
        {
            System.Console.WriteLine("Uninstall MTS_API Start");
            // On a first install no service exists yet, so sc fails, and its output is discarded,
            // letting the steps go on.
            Execute("sc stop " + serviceName, 0);
            // sc stop only asks the service to stop, so the stop is awaited before deletion; deleting
            // a running service only marks it for removal until it stops.
            if (ExistsService(serviceName))
                using (ServiceController service = new ServiceController(serviceName))
                    service.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 30));
            // Reached only after the stop finished within 30 seconds or no service existed; a
            // timeout makes WaitForStatus throw to Main, which skips the delete, create and start.
            Execute("sc delete " + serviceName, 0);
            System.Console.WriteLine("Uninstall MTS_API End");
        }

        private static void InstallServiceWithAssemblyInstaller(string serviceFilePath)
        {
            System.Console.WriteLine("Install MTS_API Begin");

            TransactedInstaller ti = new TransactedInstaller();
            AssemblyInstaller installer = new AssemblyInstaller(serviceFilePath, new string[] { });
            ti.Installers.Add(installer);

            RunInSilence(ti, true);
            
            System.Console.WriteLine("Install MTS_API End");
        }

        /// <summary>
        /// For a path such as C:\Program Files\App\MTS_API.exe, cmd receives: sc create MTS_API
        /// binPath= "\"C:\Program Files\App\MTS_API.exe\"" start= auto. The output of sc is
        /// discarded, so a failed create only shows later, when startService cannot query the
        /// service.
        /// </summary>
        private static void InstallService(string serviceFilePath)
        {
            System.Console.WriteLine("Install MTS_API Begin");

            // sc requires a space after "binPath=" and "start="; the outer quotes keep a path with
            // spaces as one argument, and the escaped inner ones are stored with it, so that Windows
            // does not read the unquoted path as a shorter program followed by arguments.
            Execute("sc create MTS_API binPath= \"\\\"" + serviceFilePath + "\\\"\" start= auto", 0);

            System.Console.WriteLine("Install MTS_API End");
        }


        static void RunInSilence(TransactedInstaller transactedInstaller, bool isInstallation)
        {
            var storeOut = Console.Out;
            // Enable logging for all installs/uninstalls
            const string logFile =  "MTS_API_Log.txt";

            var path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), logFile);
            if (!File.Exists(path))
                File.Create(path).Close();
            var writer = new StreamWriter(File.Open(path, FileMode.Append));
            Console.SetOut(writer);

            Console.WriteLine(@"========== " + (isInstallation ? "Install MTS_API Begin" : "Install MTS_API Begin"  )+ " ==========");

            if (isInstallation)
            {
                transactedInstaller.Install(new Hashtable());   
            }
            else
            {
                transactedInstaller.Uninstall(null);
            }

            Console.WriteLine(@"========== " + (isInstallation ? "Install MTS_API Begin End" : "Install MTS_API Begin End") + " ==========");

            // Close the logfile writer and restore the stdout
            writer.Flush();
            writer.Close();
            Console.SetOut(storeOut);
        }

        /// <summary>
        /// Starts the service only when it is Stopped; in any other state it prints just the Begin
        /// and End lines. A failed start, or a wait that reaches 30 seconds without the Running
        /// state, prints "Failed" here. Reading Status for a service that does not exist throws
        /// outside the inner try and reaches Main.
        /// </summary>
        private static void startService(string serviceName)
        {
            System.Console.WriteLine("Start MTS_API Begin");

            ServiceController service = new ServiceController(serviceName);
            if (service.Status == ServiceControllerStatus.Stopped)
            {

                try
                {
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 30));
                    System.Console.WriteLine("Success");
                }
                catch (Exception)
                {
                    System.Console.WriteLine("Failed");
                }
            }

            System.Console.WriteLine("Start MTS_API End");
        }
    }
}
