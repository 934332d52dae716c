/*
 * Runs one backup from start to finish. It takes connection settings from the ini file or from the
 * caller and makes sure the local database service is running. It then reads the data directory
 * and configuration row, stops the service so the data directory can be zipped, starts it again,
 * and can upload the archive over FTP. Every decision comes from the delegate parameters, and each
 * step's outcome goes both to the output callback and to the log through Report. Any failure or
 * cancellation ends the run with a failed result whose message is logged as an error.
 */
namespace QuavoVel.Backup;

public sealed class DravoliaDBBackup
{
    private readonly MySQL5MariaDBService _service;
    private readonly DravoliaDBDataReader _dataReader;
    private readonly ZipDBDir _zipService;
    private readonly SendDBToFTP _ftpService;
    private readonly FileBackupLogger _logger;

    public DravoliaDBBackup(MySQL5MariaDBService service, DravoliaDBDataReader dataReader, ZipDBDir zipService, SendDBToFTP ftpService, FileBackupLogger logger)
    {
        _service = service;
        _dataReader = dataReader;
        _zipService = zipService;
        _ftpService = ftpService;
        _logger = logger;
    }

    /// <summary>
    /// Returning null from the settings prompt or either password prompt, or false from a yes/no
    /// prompt, ends the run. On success, Value is the archive path, even when the upload was
    /// skipped.
    /// </summary>
    public async Task<OperationResult<string>> CreateBackupAsync(
        Func<ServerCredentials, ServerCredentials?> askForDbConnectionSettings,
        Func<bool> askStartDbServer,
        Func<string?> askFtpPasswordIfUserWantsUpload,
        Func<string, bool> askRetryFtpUpload,
        Func<string?> askFtpPasswordOnly,
        IProgress<double> ftpProgress,
        Action<string, object?> output)
    {
        var iniResult = _dataReader.ReadCredentials();
        Report(output, "RepertoriumIni", iniResult.Message);
        // The ini file is used when it can be read; otherwise the settings prompt starts from an
        // empty ServerCredentials.
        var credentials = iniResult.Success ? iniResult.Value : askForDbConnectionSettings(new ServerCredentials());
        if (credentials is null)
        {
            return Fail("Przerwano: nie podano ustawień połączenia z bazą danych.");
        }

        if (!await _service.IsRunningAsync())
        {
            Report(output, "DbServiceRunning", false);
            if (!askStartDbServer())
            {
                return Fail("Przerwano: lokalny serwer bazy danych nie jest uruchomiony.");
            }

            var startResult = await _service.StartAsync();
            Report(output, "DbServiceStart", startResult.Message);
            if (!startResult.Success)
            {
                return Fail(startResult.Message);
            }
        }

        var dataResult = await _dataReader.ReadAsync(credentials);
        // Each failed read hands the last credentials back to the prompt so they can be edited
        // rather than typed again. A null answer returns the read error itself, not a cancel
        // message.
        while (!dataResult.Success)
        {
            Report(output, "DbData", dataResult.Message);
            credentials = askForDbConnectionSettings(credentials);
            if (credentials is null)
            {
                return Fail(dataResult.Message);
            }

            dataResult = await _dataReader.ReadAsync(credentials);
        }

        var dbData = dataResult.Value!;
        Report(output, "DataDir", dbData.DataDir);
        Report(output, "DbName", dbData.DbName);
        Report(output, "NazwiskoNotariusza", dbData.NazwiskoNotariusza);
        Report(output, "WersjaDB", dbData.WersjaDB);

        // The server is stopped so its data files do not change while they are being zipped.
        var stopResult = await _service.StopAsync();
        Report(output, "DbServiceStop", stopResult.Message);
        OperationResult<string> zipResult;
        try
        {
            // If the stop failed, zipping is skipped and the zip result carries the stop message,
            // so the run fails after the restart below.
            zipResult = stopResult.Success ? await _zipService.CreateAsync(dbData) : OperationResult<string>.Fail(stopResult.Message);
        }
        finally
        {
            // Placed in finally so the server comes back up even when zipping throws. A failed
            // restart is only reported and does not change the result.
            Report(output, "DbServiceStart", (await _service.StartAsync()).Message);
        }

        Report(output, "Zip", zipResult.Message);
        if (!zipResult.Success)
        {
            return Fail(zipResult.Message);
        }

        var zipPath = zipResult.Value!;
        var password = askFtpPasswordIfUserWantsUpload();
        if (password is null)
        {
            Report(output, "FtpUpload", "Pominięto wysyłkę FTP.");
            return OperationResult<string>.Ok(zipPath, zipResult.Message);
        }

        var uploadResult = await _ftpService.UploadAsync(zipPath, password, ftpProgress);
        // After a failed upload the user is asked whether to retry and then only for the password,
        // because the archive already exists. Declining, or giving a null password, returns the
        // last upload error.
        while (!uploadResult.Success)
        {
            Report(output, "FtpUpload", uploadResult.Message);
            if (!askRetryFtpUpload(uploadResult.Message))
            {
                return Fail(uploadResult.Message);
            }

            password = askFtpPasswordOnly();
            if (password is null)
            {
                return Fail(uploadResult.Message);
            }

            uploadResult = await _ftpService.UploadAsync(zipPath, password, ftpProgress);
        }

        Report(output, "FtpUpload", uploadResult.Message);
        return OperationResult<string>.Ok(zipPath, uploadResult.Message);
    }

    private void Report(Action<string, object?> output, string name, object? value)
    {
        // Each value reaches both the caller and the info log as "name = value".
        output(name, value);
        _logger.Info($"{name} = {value}");
    }

    private OperationResult<string> Fail(string message)
    {
        _logger.Error(message);
        return OperationResult<string>.Fail(message);
    }
}
