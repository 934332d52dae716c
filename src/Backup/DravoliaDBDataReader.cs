/*
 * Gets connection settings from the ini reader. Over a connection opened by the service class, it
 * also reads the server's data directory and the first row of KONFIGURACJA. Database errors become
 * failed results instead of exceptions, so the backup flow can ask for new settings and read
 * again.
 */
using System.Globalization;
using MySqlConnector;

namespace QuavoVel.Backup;

public sealed class DravoliaDBDataReader
{
    private readonly MySQL5MariaDBService _service;
    private readonly ReadRepertoriumIni _iniReader;
    private readonly FileBackupLogger _logger;

    public DravoliaDBDataReader(MySQL5MariaDBService service, ReadRepertoriumIni iniReader, FileBackupLogger logger)
    {
        _service = service;
        _iniReader = iniReader;
        _logger = logger;
    }

    public OperationResult<ServerCredentials> ReadCredentials() => _iniReader.Read();

    public async Task<OperationResult<DravoliaDBData>> ReadAsync(ServerCredentials credentials)
    {
        try
        {
            // Names the user, host, port and database but leaves out the password.
            _logger.Info($"Odczyt danych Dravolia: {credentials.UserID}@{credentials.ServerIP}:{credentials.Port}/{credentials.DbName}");
            await using var connection = await _service.OpenConnectionAsync(credentials);

            await using var dataDirCommand = new MySqlCommand("SELECT @@datadir", connection);
            // This is the folder that gets zipped; a null scalar becomes an empty string.
            var dataDir = Convert.ToString(await dataDirCommand.ExecuteScalarAsync(), CultureInfo.InvariantCulture) ?? string.Empty;

            await using var command = new MySqlCommand("SELECT NAZWISKO_NOTARIUSZA, WERSJA_DB FROM KONFIGURACJA LIMIT 1", connection);
            await using var reader = await command.ExecuteReaderAsync();
            // An empty table counts as a failed read, so the backup flow goes back to the settings
            // prompt.
            if (!await reader.ReadAsync())
            {
                _logger.Error("Tabela KONFIGURACJA jest pusta.");
                return OperationResult<DravoliaDBData>.Fail("Tabela KONFIGURACJA w bazie " + credentials.DbName + " jest pusta.");
            }

            // DbName comes from the settings used, not from the server; the other two fields are
            // columns 0 and 1 of the selected row.
            return OperationResult<DravoliaDBData>.Ok(new DravoliaDBData
            {
                DataDir = dataDir,
                DbName = credentials.DbName,
                NazwiskoNotariusza = Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture) ?? string.Empty,
                WersjaDB = Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture) ?? string.Empty
            }, "Odczytano dane bazy Dravolia.");
        }
        catch (MySqlException ex)
        {
            // Only MySqlException becomes a failed result; any other exception reaches the caller.
            _logger.Error("Błąd odczytu danych z bazy Dravolia.", ex);
            return OperationResult<DravoliaDBData>.Fail("Nie udało się odczytać danych z bazy Dravolia: " + ex.Message);
        }
    }
}
