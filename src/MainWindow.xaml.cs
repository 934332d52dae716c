/*
 * Main window driving two workflows started from buttons. The install flow asks the user to
 * confirm a backup, downloads an installer to the temp folder, runs it and waits for it to exit,
 * then offers to start the installed program. The backup flow builds the backup services and gives
 * a coordinator a set of prompt callbacks, a progress reporter and an output writer. Both flows
 * disable the action buttons through SetBusy while they run and restore them in finally. Events go
 * to a log file in the application directory, and step-by-step values go to the on-screen output
 * panel built up in _workOutput.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using QuavoVel.Backup;

namespace QuavoVel;

public partial class MainWindow
{
    private const string InstallerUrl = "https://downloads.example/dravolia/Dravolia-install.exe";
    /// <summary>
    /// Launched only after the user agrees and the file exists.
    /// </summary>
    private const string InstalledAppPath = @"C:\Dravolia\dravolia.exe";

    /// <summary>
    /// Directory of the running application; the log file is kept here.
    /// </summary>
    private readonly string _applicationDirectory = AppContext.BaseDirectory;
    private readonly string _downloadedInstallerPath;
    private readonly string _logPath;
    private readonly FileBackupLogger _backupLogger;
    /// <summary>
    /// Holds the whole output panel text; each append rewrites OutputText from it.
    /// </summary>
    private readonly StringBuilder _workOutput = new();

    public MainWindow()
    {
        InitializeComponent();
        // Fixed name in the temp folder, so File.Create in DownloadInstallerAsync overwrites any
        // earlier download.
        _downloadedInstallerPath = Path.Combine(Path.GetTempPath(), "Dravolia-install.exe");
        _logPath = Path.Combine(_applicationDirectory, "quavovel.log");
        _backupLogger = new FileBackupLogger(_logPath);
        MainTabs.SelectedIndex = 0;
        Log("Uruchomiono QuavoVel.");
    }

    /// <summary>
    /// The steps run in order and each awaits the one before it. Any exception, such as an HTTP
    /// error or a failed start, skips the remaining steps and lands in the catch. Because this is
    /// an async void handler, nothing may escape it.
    /// </summary>
    private async void InstallButton_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true);

        try
        {
            // Declining stops the flow before anything is downloaded.
            if (!ConfirmBackup())
            {
                StatusText.Text = "Instalacja przerwana. Najpierw wykonaj kopię zapasową.";
                Log("Użytkownik nie potwierdził wykonania kopii zapasowej.");
                return;
            }

            await DownloadInstallerAsync();
            await RunDownloadedInstallerAsync();
            AskAndRunInstalledApplication();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Wystąpił błąd. Szczegóły zapisano w pliku log.";
            Log("Błąd instalatora.", ex);
            MessageBox.Show(this, "Nie udało się zakończyć instalacji." + Environment.NewLine + ex.Message, "QuavoVel", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs on every path, including the early return above.
            SetBusy(false);
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Log("Zamknięto aplikację przyciskiem Zamknij.");
        Close();
    }

    private async void BackupButton_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true);
        // Stays indeterminate until the first FTP progress report switches it to a percentage.
        DownloadProgress.Visibility = Visibility.Visible;
        DownloadProgress.IsIndeterminate = true;
        DownloadProgress.Value = 0;
        StatusText.Text = "Przygotowanie kopii bezpieczeństwa...";
        AppendWorkOutputLine("Start procesu.");
        AppendWorkOutputValue("ApplicationDirectory", _applicationDirectory);
        AppendWorkOutputValue("LogPath", _logPath);

        try
        {
            // Services are created fresh on each click; the same logger and database service
            // instance are shared by the reader, the zip step and the coordinator.
            var dbService = new MySQL5MariaDBService(_backupLogger);
            var iniReader = new ReadRepertoriumIni();
            var dataReader = new DravoliaDBDataReader(dbService, iniReader, _backupLogger);
            var zipService = new ZipDBDir(dbService, _backupLogger);
            var ftpService = new SendDBToFTP(_backupLogger);
            var backupCoordinator = new DravoliaDBBackup(dbService, dataReader, zipService, ftpService, _backupLogger);
            // A Progress<T> created on the UI thread posts its callback back to that thread, so
            // controls can be set directly here. For example, 42.4 shows 42% in the status line
            // and 42.40% in the output.
            var ftpProgress = new Progress<double>(value =>
            {
                DownloadProgress.IsIndeterminate = false;
                DownloadProgress.Value = value;
                StatusText.Text = $"Wysyłanie kopii na FTP: {value:0}%";
                AppendWorkOutputValue("FtpProgressPercent", $"{value:0.00}%");
            });

            // The prompt methods are passed as callbacks so the coordinator can ask the user
            // mid-run; each returns null or false when the user declines or cancels.
            // AppendWorkOutputValue lets it write named values to the panel.
            var result = await backupCoordinator.CreateBackupAsync(AskForDbConnectionSettings, AskStartDbServer, AskFtpPasswordIfUserWantsUpload, AskRetryFtpUpload, AskFtpPasswordOnly, ftpProgress, AppendWorkOutputValue);
            AppendWorkOutputValue("FinalSuccess", result.Success);
            AppendWorkOutputValue("FinalMessage", result.Message);
            AppendWorkOutputValue("FinalZipPath", result.Value);

            // A failed result is reported as a warning, not an exception; only thrown exceptions
            // reach the catch below.
            if (!result.Success)
            {
                StatusText.Text = result.Message;
                MessageBox.Show(this, result.Message, "Kopia bezpieczeństwa", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            StatusText.Text = result.Message;
            AppendWorkOutputValue("UserMessage", result.Message);
            // On success, Value (shown as FinalZipPath in the output) is displayed under the
            // message.
            MessageBox.Show(this, result.Message + Environment.NewLine + result.Value, "Kopia bezpieczeństwa", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Log("Błąd kopii bezpieczeństwa.", ex);
            StatusText.Text = "Nie udało się wykonać kopii bezpieczeństwa.";
            MessageBox.Show(this, "Nie udało się wykonać kopii bezpieczeństwa. Szczegóły zapisano w logu.", "Kopia bezpieczeństwa", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void OpenLogButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Log("Otwarcie pliku log z przycisku stopki.");

            // The Log call above normally creates the file already. This makes sure the shell has
            // a file to open if that write failed silently.
            if (!File.Exists(_logPath))
            {
                File.WriteAllText(_logPath, string.Empty);
            }

            // Shell execute opens the file with whichever program Windows associates with its
            // extension.
            Process.Start(new ProcessStartInfo
            {
                FileName = _logPath,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Nie udało się otworzyć pliku log." + Environment.NewLine + ex.Message, "QuavoVel", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Clears both the buffer and the text box; otherwise the next append would bring the old text
    /// back.
    /// </summary>
    private void ClearOutputButton_Click(object sender, RoutedEventArgs e)
    {
        _workOutput.Clear();
        OutputText.Clear();
    }

    private bool ConfirmBackup()
    {
        Log("Pytanie o kopię zapasową.");
        var result = MessageBox.Show(
            this,
            "Czy wykonałeś kopię zapasową danych przed rozpoczęciem instalacji?",
            "Potwierdzenie kopii zapasowej",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        return result == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Returns null when the user answers No or cancels the password dialog, which tells the caller
    /// to skip the upload. Pressing OK with an empty box returns an empty string, not null.
    /// </summary>
    private string? AskFtpPasswordIfUserWantsUpload()
    {
        var answer = MessageBox.Show(
            this,
            "Czy plik kopii wysłać do Serwisu Dravolia w celu weryfikacji poprawności?",
            "Wysyłka kopii",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (answer != MessageBoxResult.Yes)
        {
            Log("Użytkownik pominął wysyłkę FTP kopii bezpieczeństwa.");
            return null;
        }

        var prompt = new PasswordPromptWindow { Owner = this };

        if (prompt.ShowDialog() != true)
        {
            return null;
        }

        return prompt.Password;
    }

    /// <summary>
    /// Yes means try the upload again; No returns false.
    /// </summary>
    private bool AskRetryFtpUpload(string errorMessage)
    {
        var result = MessageBox.Show(
            this,
            $"Nie udało się wysłać kopii do serwisu.{Environment.NewLine}{errorMessage}{Environment.NewLine}{Environment.NewLine}Czy ponowić połączenie?",
            "Wysyłka FTP",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        return result == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Same password dialog without the upload question; returns null on cancel.
    /// </summary>
    private string? AskFtpPasswordOnly()
    {
        var prompt = new PasswordPromptWindow { Owner = this };

        if (prompt.ShowDialog() != true)
        {
            return null;
        }

        return prompt.Password;
    }

    /// <summary>
    /// Returns null on cancel; otherwise returns the edited and validated credentials from the
    /// dialog.
    /// </summary>
    private ServerCredentials? AskForDbConnectionSettings(ServerCredentials credentials)
    {
        var prompt = new DbConnectionPromptWindow(credentials) { Owner = this };

        if (prompt.ShowDialog() != true)
        {
            return null;
        }

        return prompt.Credentials;
    }

    private bool AskStartDbServer()
    {
        var result = MessageBox.Show(
            this,
            "Brak aktywnego lokalnego serwera Dravolia. Czy spróbować włączyć serwer?",
            "Serwer DB",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        return result == MessageBoxResult.Yes;
    }

    private async Task DownloadInstallerAsync()
    {
        StatusText.Text = "Pobieranie instalatora Dravolia...";
        DownloadProgress.Visibility = Visibility.Visible;
        DownloadProgress.IsIndeterminate = true;
        DownloadProgress.Value = 0;
        Log($"Rozpoczęto pobieranie: {InstallerUrl}");

        using var httpClient = new HttpClient();
        // ResponseHeadersRead returns as soon as the headers arrive, so the body can be streamed
        // and progress measured instead of being buffered whole.
        using var response = await httpClient.GetAsync(InstallerUrl, HttpCompletionOption.ResponseHeadersRead);
        // A non-success status throws here, and the install handler catches it.
        response.EnsureSuccessStatusCode();

        var totalBytes = response.Content.Headers.ContentLength;

        await using var source = await response.Content.ReadAsStreamAsync();
        await using var destination = File.Create(_downloadedInstallerPath);

        // Without a positive Content-Length no percentage can be computed, so the body is copied
        // in one call and the bar stays indeterminate.
        if (totalBytes is null or <= 0)
        {
            await source.CopyToAsync(destination);
        }
        else
        {
            DownloadProgress.IsIndeterminate = false;

            var buffer = new byte[81920];
            long downloadedBytes = 0;

            while (true)
            {
                // Each read fills at most the 81920-byte buffer; zero bytes means the end of the
                // stream.
                var read = await source.ReadAsync(buffer);
                if (read == 0)
                {
                    break;
                }

                await destination.WriteAsync(buffer.AsMemory(0, read));
                downloadedBytes += read;
                // For example, 250,000 bytes read out of 1,000,000 gives 25.
                DownloadProgress.Value = downloadedBytes * 100.0 / totalBytes.Value;
            }
        }

        Log($"Pobrano instalator do: {_downloadedInstallerPath}");
        StatusText.Text = "Instalator pobrany.";
    }

    private async Task RunDownloadedInstallerAsync()
    {
        StatusText.Text = "Uruchamianie instalatora Dravolia...";
        Log($"Uruchamianie pobranego pliku: {_downloadedInstallerPath}");

        // Process.Start may return null when no new process is created. That case is turned into
        // an exception so the install handler reports it.
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = _downloadedInstallerPath,
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(_downloadedInstallerPath) ?? _applicationDirectory
        });

        if (process is null)
        {
            throw new InvalidOperationException("Nie udało się uruchomić pobranego instalatora.");
        }

        // The exit code is only logged; a non-zero code still continues to the launch prompt.
        await process.WaitForExitAsync();
        Log($"Instalator zakończył działanie z kodem: {process.ExitCode}");
        StatusText.Text = "Instalacja zakończona.";
    }

    private void AskAndRunInstalledApplication()
    {
        var result = MessageBox.Show(
            this,
            "Czy uruchomić zainstalowaną aplikację Dravolia?",
            "Uruchomienie Dravolia",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
        {
            Log("Użytkownik zrezygnował z uruchomienia Dravolia.");
            return;
        }

        // Checked first so a missing install gives a warning instead of an exception from
        // Process.Start.
        if (!File.Exists(InstalledAppPath))
        {
            Log($"Nie znaleziono aplikacji: {InstalledAppPath}");
            MessageBox.Show(this, "Nie znaleziono aplikacji:" + Environment.NewLine + InstalledAppPath, "QuavoVel", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        Log($"Uruchamianie aplikacji: {InstalledAppPath}");

        Process.Start(new ProcessStartInfo
        {
            FileName = InstalledAppPath,
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(InstalledAppPath) ?? @"C:\Dravolia"
        });

        Log("Zamykanie QuavoVel po uruchomieniu aplikacji.");
        // Shutdown ends the whole application, not only this window, right after the launch.
        Application.Current.Shutdown();
    }

    /// <summary>
    /// The log and clear-output buttons are not changed here. Hiding the bar also ends any download
    /// or FTP progress display.
    /// </summary>
    private void SetBusy(bool isBusy)
    {
        InstallButton.IsEnabled = !isBusy;
        BackupButton.IsEnabled = !isBusy;
        CancelButton.IsEnabled = !isBusy;
        DownloadProgress.Visibility = isBusy ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Same timestamp format as FileBackupLogger but without a level tag. Errors are swallowed so a
    /// failed log write cannot abort an install or backup.
    /// </summary>
    private void Log(string message, Exception? exception = null)
    {
        try
        {
            var entry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";
            if (exception is not null)
            {
                entry += $"{Environment.NewLine}{exception}";
            }

            File.AppendAllText(_logPath, entry + Environment.NewLine);
        }
        catch
        {
            // Logowanie nie może blokować instalacji.
        }
    }

    private void AppendWorkOutputLine(string text)
    {
        // Dispatcher.Invoke runs the update on the UI thread, so the coordinator may call this
        // from another thread; on the UI thread it runs at once.
        Dispatcher.Invoke(() =>
        {
            _workOutput.AppendLine($"[{DateTime.Now:HH:mm:ss}] {text}");
            OutputText.Text = _workOutput.ToString();
            OutputText.ScrollToEnd();
        });
    }

    private void AppendWorkOutputValue(string name, object? value)
    {
        AppendWorkOutputLine($"{name} = {FormatOutputValue(value)}");
    }

    /// <summary>
    /// Null prints &lt;null&gt; and an empty string prints "" so a blank value is still visible.
    /// Anything else goes through Convert.ToString, so true prints True.
    /// </summary>
    private static string FormatOutputValue(object? value)
    {
        if (value is null)
        {
            return "<null>";
        }

        var text = Convert.ToString(value) ?? string.Empty;

        return string.IsNullOrEmpty(text)
            ? "\"\""
            : text;
    }
}
