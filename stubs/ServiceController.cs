// Stand-in for the Windows service manager, compiled in off Windows only (see src/Update.csproj):
// Mono's ServiceController throws NotImplementedException on Linux. A service is installed when
// HKLM\SYSTEM\CurrentControlSet\Services\<name>\ImagePath names its program; Start runs it, and
// the service is Running while that process lives.
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message) { }
    }

    public class ServiceController
    {
        private readonly string serviceName;
        private Process process;
        private ServiceControllerStatus status = ServiceControllerStatus.Stopped;

        public ServiceController(string name)
        {
            serviceName = name;
        }

        public void Refresh()
        {
            status = process != null && !process.HasExited ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
        }

        public void Start()
        {
            string imagePath;
            using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName))
            {
                imagePath = key?.GetValue("ImagePath") as string;
            }
            if (string.IsNullOrEmpty(imagePath))
                throw new InvalidOperationException("Service " + serviceName + " was not found on computer '.'.");
            process = Process.Start(new ProcessStartInfo(imagePath) { UseShellExecute = false });
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            for (Refresh(); status != desiredStatus; Refresh())
            {
                if (DateTime.UtcNow >= deadline)
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(250);
            }
        }
    }
}
