// Stand-in for System.ServiceProcess.ServiceController, the client of Windows' Service Control
// Manager, which Mono leaves unimplemented on Linux; the csproj compiles it into the installer where
// $(OS) is not Windows_NT. Only the members the installer uses. It keeps no state of its own: each
// service is the record file that stubs/sc writes in $SCM_DIR (default /tmp/scm), with the lines
// binPath=..., start=... and state=Stopped, StopPending or Running. A quoted binPath is read as the
// path inside the quotes, as Windows reads a service's image path.
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StopPending = 3,
        Running = 4
    }

    public class ServiceController : Component
    {
        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        private static string Folder => Environment.GetEnvironmentVariable("SCM_DIR") ?? "/tmp/scm";

        private string RecordPath => Path.Combine(Folder, ServiceName);

        public static ServiceController[] GetServices()
        {
            if (!Directory.Exists(Folder))
                return new ServiceController[0];
            return Directory.GetFiles(Folder).Select(f => new ServiceController(Path.GetFileName(f))).ToArray();
        }

        public ServiceControllerStatus Status =>
            (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), Read("state"));

        public void Start()
        {
            string binPath = Read("binPath");
            if (binPath.StartsWith("\""))
                binPath = binPath.Substring(1, binPath.IndexOf('"', 1) - 1);
            if (!File.Exists(binPath))
                throw new InvalidOperationException("Cannot start service " + ServiceName + ": " + binPath + " does not exist.");
            File.WriteAllLines(RecordPath, File.ReadAllLines(RecordPath)
                .Select(l => l.StartsWith("state=") ? "state=" + ServiceControllerStatus.Running : l));
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= end)
                    throw new TimeoutException("Service " + ServiceName + " did not reach " + desiredStatus + " in time.");
                Thread.Sleep(100);
            }
        }

        private string Read(string key)
        {
            if (!File.Exists(RecordPath))
                throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '.'.");
            string line = File.ReadAllLines(RecordPath).FirstOrDefault(l => l.StartsWith(key + "="));
            return line?.Substring(key.Length + 1);
        }
    }
}
