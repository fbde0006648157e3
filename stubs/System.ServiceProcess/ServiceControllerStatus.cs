// Stand-in for the Windows service manager: the statuses the settings program reads, with the
// values of the real enumeration.
namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        Running = 4
    }
}
