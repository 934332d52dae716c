/*
 * Loads database connection settings from an XML document (despite the .ini name) and returns them
 * as ServerCredentials inside an OperationResult. A missing file, a wrong root element, missing
 * required fields, a bad port, or an XML, I/O or access error produces a failed result with a
 * message instead of an exception.
 */
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace QuavoVel.Backup;

public sealed class ReadRepertoriumIni
{
    public const string DefaultPath = @"C:\Dravolia\repertorium.ini";

    /// <summary>
    /// The root element must be REPERTORIUM, and IP, BAZA and PORT are required, trimmed values.
    /// For example, PORT "3306" gives 3306, while "0", "70000" or "abc" give a failed result.
    /// </summary>
    public OperationResult<ServerCredentials> Read(string path = DefaultPath)
    {
        if (!File.Exists(path))
        {
            return OperationResult<ServerCredentials>.Fail("Nie znaleziono pliku konfiguracji: " + path);
        }

        try
        {
            var document = XDocument.Load(path);
            var root = document.Element("REPERTORIUM");
            if (root is null)
            {
                return OperationResult<ServerCredentials>.Fail("Plik repertorium.ini ma błędną strukturę XML.");
            }

            var ip = root.Element("IP")?.Value.Trim();
            var database = root.Element("BAZA")?.Value.Trim();
            var portValue = root.Element("PORT")?.Value.Trim();
            // Alternative tag names are tried in the order given, and the first one with non-blank
            // content wins.
            var userId = ReadOptional(root, "USERID", "USER_ID", "USER", "LOGIN", "UZYTKOWNIK");
            var password = ReadOptional(root, "PASSWORD", "HASLO", "HASŁO");

            if (string.IsNullOrWhiteSpace(ip) || string.IsNullOrWhiteSpace(database) || string.IsNullOrWhiteSpace(portValue))
            {
                return OperationResult<ServerCredentials>.Fail("Plik repertorium.ini nie zawiera wymaganych pól IP, BAZA lub PORT.");
            }

            if (!int.TryParse(portValue, out var port) || port is <= 0 or > 65535)
            {
                return OperationResult<ServerCredentials>.Fail("Port w pliku repertorium.ini jest nieprawidłowy.");
            }

            // A blank or absent user falls back to "root". The password may be an empty string.
            return OperationResult<ServerCredentials>.Ok(new ServerCredentials
            {
                ServerIP = ip,
                DbName = database,
                Port = port,
                UserID = string.IsNullOrWhiteSpace(userId) ? "root" : userId,
                Password = password
            }, "Odczytano konfigurację połączenia Dravolia.");
        }
        catch (Exception ex) when (ex is XmlException or IOException or UnauthorizedAccessException)
        {
            return OperationResult<ServerCredentials>.Fail("Nie można odczytać repertorium.ini: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the trimmed value of the first listed child element that has non-whitespace content,
    /// or an empty string if none does, so callers never get null.
    /// </summary>
    private static string ReadOptional(XElement root, params string[] names)
    {
        foreach (var name in names)
        {
            var value = root.Element(name)?.Value.Trim();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return string.Empty;
    }
}
