/*
 * Controls the Windows service named MySQL5 through ServiceController and opens MySqlConnector
 * connections to the database it serves. ServiceController calls block, so each service call runs
 * inside Task.Run. Expected service errors are logged and returned as false or a failed result
 * rather than thrown. Start and stop share ChangeStateAsync, which reports success without acting
 * when the service is already in the target state.
 */
using System.ComponentModel;
using System.ServiceProcess;
using MySqlConnector;

namespace QuavoVel.Backup;

public sealed class MySQL5MariaDBService
{
    private const string ServiceName = "MySQL5";
    /// <summary>
    /// A start or stop that has not reached its state within 60 seconds fails with a timeout.
    /// </summary>
    private static readonly TimeSpan StateTimeout = TimeSpan.FromSeconds(60);
    private readonly FileBackupLogger _logger;

    public MySQL5MariaDBService(FileBackupLogger logger)
    {
        _logger = logger;
    }

    public Task<bool> IsRunningAsync() => Task.Run(() =>
    {
        try
        {
            using var controller = new ServiceController(ServiceName);
            // Any state other than Running, StartPending for example, counts as not running.
            return controller.Status == ServiceControllerStatus.Running;
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            _logger.Error("Nie można odczytać stanu usługi " + ServiceName + ".", ex);
            // An unreadable state, such as a missing service, is treated as not running, so the
            // backup flow offers to start the service.
            return false;
        }
    });

    public Task<OperationResult> StartAsync()
        => ChangeStateAsync(ServiceControllerStatus.Running, "uruchomić", "Usługa " + ServiceName + " jest uruchomiona.", controller => controller.Start());

    public Task<OperationResult> StopAsync()
        => ChangeStateAsync(ServiceControllerStatus.Stopped, "zatrzymać", "Usługa " + ServiceName + " jest zatrzymana.", controller => controller.Stop());

    public async Task<MySqlConnection> OpenConnectionAsync(ServerCredentials credentials)
    {
        var builder = new MySqlConnectionStringBuilder
        {
            Server = credentials.ServerIP,
            Port = (uint)credentials.Port,
            Database = credentials.DbName,
            UserID = credentials.UserID,
            Password = credentials.Password
        };

        var connection = new MySqlConnection(builder.ConnectionString);
        try
        {
            await connection.OpenAsync();
            return connection;
        }
        catch
        {
            // The failed connection is disposed before rethrowing, so the caller only ever owns a
            // connection that opened.
            await connection.DisposeAsync();
            throw;
        }
    }

    private Task<OperationResult> ChangeStateAsync(ServiceControllerStatus target, string action, string successMessage, Action<ServiceController> change) => Task.Run(() =>
    {
        try
        {
            using var controller = new ServiceController(ServiceName);
            var status = controller.Status;
            // Skipping the change when the state already matches avoids Start or Stop throwing on
            // a service that is already there.
            if (status != target)
            {
                _logger.Info($"Zmiana stanu usługi {ServiceName}: {status} -> {target}.");
                change(controller);
                // Blocks this pool thread up to StateTimeout; the timeout exception is one of the
                // three caught below.
                controller.WaitForStatus(target, StateTimeout);
            }

            _logger.Info(successMessage);
            return OperationResult.Ok(successMessage);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or System.ServiceProcess.TimeoutException)
        {
            _logger.Error($"Nie udało się {action} usługi {ServiceName}.", ex);
            return OperationResult.Fail($"Nie udało się {action} usługi {ServiceName}: {ex.Message}");
        }
    });
}
