// Stand-in for the Windows service manager's System.ServiceProcess.ServiceController: only the
// members the settings program calls. Each service's state is a small file, named after the
// service, in the folder that SERVICE_STANDIN_DIR names (the temp folder by default). A service is
// Stopped until started; Start makes it Running and Stop makes it Stopped.
using System;
using System.IO;
using System.Linq;

namespace System.ServiceProcess
{
    public class ServiceController
    {
        private const string Extension = ".service";

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        public ServiceControllerStatus Status
        {
            get
            {
                var path = StatePath(ServiceName);
                return File.Exists(path) && File.ReadAllText(path).Trim() == nameof(ServiceControllerStatus.Running)
                    ? ServiceControllerStatus.Running
                    : ServiceControllerStatus.Stopped;
            }
        }

        public bool CanStop => Status == ServiceControllerStatus.Running;

        /// <summary>The services that have a state file.</summary>
        public static ServiceController[] GetServices()
        {
            return Directory.GetFiles(Folder, "*" + Extension)
                .Select(f => new ServiceController(Path.GetFileNameWithoutExtension(f)))
                .ToArray();
        }

        public void Start()
        {
            File.WriteAllText(StatePath(ServiceName), nameof(ServiceControllerStatus.Running));
        }

        public void Stop()
        {
            File.WriteAllText(StatePath(ServiceName), nameof(ServiceControllerStatus.Stopped));
        }

        private static string Folder => Environment.GetEnvironmentVariable("SERVICE_STANDIN_DIR") ?? Path.GetTempPath();

        private static string StatePath(string name) => Path.Combine(Folder, name + Extension);
    }
}
