// Stand-in for the Windows service manager (System.ServiceProcess) where the program does not run
// on Windows: Mono's throws NotImplementedException. A plain host: the services are the files of
// the folder that FENTEDEX_SERVICES names, one a service, named after it and holding its status
// ("Running" or "Stopped"); Start and Stop write it. Only the members the program calls.
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4,
    }

    public class ServiceController
    {
        public ServiceController() { }

        public string ServiceName { get; set; }

        static string Folder => Environment.GetEnvironmentVariable("FENTEDEX_SERVICES") ?? "";

        string StatusFile => Path.Combine(Folder, ServiceName);

        public ServiceControllerStatus Status
        {
            get
            {
                if (!File.Exists(StatusFile))
                    throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '.'.");
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(StatusFile).Trim());
            }
        }

        public static ServiceController[] GetServices() =>
            Directory.Exists(Folder)
                ? Directory.GetFiles(Folder).Select(file => new ServiceController { ServiceName = Path.GetFileName(file) }).ToArray()
                : new ServiceController[0];

        public void Start() => File.WriteAllText(StatusFile, ServiceControllerStatus.Running.ToString());

        public void Stop() => File.WriteAllText(StatusFile, ServiceControllerStatus.Stopped.ToString());

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            while (Status != desiredStatus)
                Thread.Sleep(250);
        }
    }
}
