/*
 * Packs a database's data directory into a timestamped ZIP under a fixed backup folder, but only
 * while the database service reports it is not running. The archive name is built from two fields
 * of the database data, each reduced to plain printable ASCII. Errors from I/O, access or archive
 * writing are logged and returned as a failed OperationResult, and on success the result carries
 * the ZIP path.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace QuavoVel.Backup;

public sealed class ZipDBDir
{
    public const string BackupDirectory = @"C:\Dravolia\Backup";
    private readonly MySQL5MariaDBService _service;
    private readonly FileBackupLogger _logger;

    public ZipDBDir(MySQL5MariaDBService service, FileBackupLogger logger)
    {
        _service = service;
        _logger = logger;
    }

    public async Task<OperationResult<string>> CreateAsync(DravoliaDBData dbData)
    {
        // The directory is packed only while the service is stopped. A running service gives a
        // failed result before any file work.
        if (await _service.IsRunningAsync())
        {
            return OperationResult<string>.Fail("Nie można pakować katalogu bazy przy uruchomionej usłudze DB.");
        }

        // The packed directory is DataDir joined with DbName.
        var dbDirectory = Path.Combine(dbData.DataDir, dbData.DbName);
        if (!Directory.Exists(dbDirectory))
        {
            return OperationResult<string>.Fail("Nie znaleziono katalogu bazy danych: " + dbDirectory);
        }

        Directory.CreateDirectory(BackupDirectory);
        // Example: fields "Łąka Nowa" and "5.1" give "DravoliaDB-Laka_Nowa-5.1-" followed by the
        // local time to the second. Two runs in the same second produce the same name.
        var fileName = $"DravoliaDB-{SafeFilePart(dbData.NazwiskoNotariusza)}-{SafeFilePart(dbData.WersjaDB)}-{DateTime.Now:yyyy-MM-dd-HHmmss}.zip";
        var zipPath = Path.Combine(BackupDirectory, fileName);

        try
        {
            // An existing archive with the same name is removed first, because CreateFromDirectory
            // throws if the target file exists.
            if (File.Exists(zipPath))
            {
                File.Delete(zipPath);
            }

            _logger.Info("Pakowanie katalogu DB: " + dbDirectory + " -> " + zipPath);
            // Task.Run keeps the compression off the caller's thread. Entries are stored relative
            // to the database directory, without the directory itself.
            await Task.Run(() => ZipFile.CreateFromDirectory(dbDirectory, zipPath, CompressionLevel.Optimal, includeBaseDirectory: false));
            return OperationResult<string>.Ok(zipPath, "Utworzono kopię: " + zipPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            _logger.Error("Błąd pakowania katalogu DB.", ex);
            return OperationResult<string>.Fail("Nie udało się utworzyć pliku ZIP: " + ex.Message);
        }
    }

    /// <summary>
    /// Steps: drop diacritics, replace invalid file-name characters with '_', replace anything
    /// outside printable ASCII with '_', collapse whitespace runs to '_', then trim '_', spaces and
    /// dots. Example: "  Łąka  Nowa. " becomes "Laka_Nowa", and an empty result becomes "brak".
    /// </summary>
    private static string SafeFilePart(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var ascii = new string(
            RemoveDiacritics(value)
                .Select(character => invalid.Contains(character) ? '_' : character)
                .ToArray());

        // Nazwa pliku ma być prosta dla serwera i programów pobierających backup.
        // Zastępujemy wszystko poza podstawowym ASCII, także nazwiska niestandardowe.
        ascii = Regex.Replace(ascii, @"[^\u0020-\u007E]", "_");

        ascii = Regex.Replace(ascii, @"\s+", "_").Trim('_', ' ', '.');
        return string.IsNullOrWhiteSpace(ascii) ? "brak" : ascii;
    }


    private static string RemoveDiacritics(string value)
    {
        // FormD splits letters like 'ć' into a base letter plus a combining mark, and the
        // non-spacing mark is then dropped. 'ł' has no such decomposition, so it relies on
        // TryMapAscii.
        var decomposed = value.Normalize(NormalizationForm.FormD);
        var result = new StringBuilder(decomposed.Length);
        foreach (var character in decomposed)
        {
            if (TryMapAscii(character, out var mapped))
            {
                result.Append(mapped);
            }
            else if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character) != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                result.Append(character);
            }
        }

        return result.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Returns false and leaves '\0' in mapped for any character not in the table.
    /// </summary>
    private static bool TryMapAscii(char character, out char mapped)
    {
        mapped = character switch
        {
            'ą' => 'a', 'ć' => 'c', 'ę' => 'e', 'ł' => 'l', 'ń' => 'n', 'ó' => 'o', 'ś' => 's', 'ż' => 'z', 'ź' => 'z',
            'Ą' => 'A', 'Ć' => 'C', 'Ę' => 'E', 'Ł' => 'L', 'Ń' => 'N', 'Ó' => 'O', 'Ś' => 'S', 'Ż' => 'Z', 'Ź' => 'Z',
            _ => '\0'
        };
        return mapped != '\0';
    }
}
