/*
 * Appends timestamped lines tagged INFO or ERROR to one text file given at construction.
 * MainWindow hands it the same path its own Log writes to, so both share one log file.
 */
using System;
using System.IO;

namespace QuavoVel.Backup;

public sealed class FileBackupLogger
{
    private readonly string _logPath;

    public FileBackupLogger(string logPath)
    {
        _logPath = logPath;
    }

    public void Info(string message)
    {
        Write("INFO", message);
    }

    public void Error(string message, Exception? exception = null)
    {
        // When an exception is given, its full text goes on the lines after the message.
        Write("ERROR", exception is null ? message : $"{message}{Environment.NewLine}{exception}");
    }

    private void Write(string level, string message)
    {
        try
        {
            // Any failure here, such as a locked or read-only file, is swallowed so logging never
            // stops a backup.
            var entry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {message}";
            File.AppendAllText(_logPath, entry + Environment.NewLine);
        }
        catch
        {
            // Nie blokuj kopii, jeżeli sam log nie może zostać zapisany.
        }
    }
}
