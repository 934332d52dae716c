// Stand-in for System.ServiceProcess.ServiceController (Windows' service manager), compiled into the
// test project only. It holds just the members that MySQL5MariaDBService calls and drives the local
// MariaDB server through Debian's "service mariadb start|stop|status"; Windows' MySQL5 service is that server.
using System.Diagnostics;

namespace System.ServiceProcess;

public enum ServiceControllerStatus
{
    Stopped = 1,
    Running = 4
}

public sealed class TimeoutException : SystemException
{
    public TimeoutException(string message) : base(message)
    {
    }
}

public sealed class ServiceController : IDisposable
{
    private readonly string _debianName;

    public ServiceController(string name)
    {
        _debianName = name == "MySQL5" ? "mariadb" : name;
    }

    public ServiceControllerStatus Status => RunService("status") == 0 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;

    public void Start() => Change("start");

    public void Stop() => Change("stop");

    public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
    {
        var clock = Stopwatch.StartNew();
        while (Status != desiredStatus)
        {
            if (clock.Elapsed > timeout)
            {
                throw new TimeoutException("Time out has expired and the operation has not been completed.");
            }

            Thread.Sleep(250);
        }
    }

    public void Dispose()
    {
    }

    private void Change(string command)
    {
        if (RunService(command) != 0)
        {
            throw new InvalidOperationException($"Cannot {command} service {_debianName} on computer '.'.");
        }
    }

    private int RunService(string command)
    {
        using var process = Process.Start(new ProcessStartInfo("service", [_debianName, command])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        process.WaitForExit();
        return process.ExitCode;
    }
}
