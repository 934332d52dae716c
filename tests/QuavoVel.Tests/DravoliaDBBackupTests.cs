/*
 * Runs the whole backup against the real local database server and, where a test needs one, a
 * local FTP server. Every prompt gets a scripted answer, and the tests record which prompts were
 * asked, what was reported, and upload progress. Each test works in its own temporary folder set
 * as the current directory, so the ini file and log land there. Dispose starts the database server
 * again and removes the folder. FtpServer runs a Python FTP server on a free port, optionally with
 * TLS and a self-signed certificate, and waits until it accepts connections.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using QuavoVel.Backup;
using Xunit;

namespace QuavoVel.Tests;

// All in one class: the tests stop and start the local MariaDB server and change the current folder,
// so none of them may run beside another. The database is stubs/dravolia.sql, loaded by the README's command.
public sealed class DravoliaDBBackupTests : IDisposable
{
    /// <summary>
    /// The database user's real password; the wrong-password cases differ from it.
    /// </summary>
    private const string DbPassword = "repertorium";
    private const string FtpPassword = "ftp-haslo";
    /// <summary>
    /// Saved before the constructor changes the current folder, so Dispose can go back to it.
    /// </summary>
    private readonly string _previousDirectory = Directory.GetCurrentDirectory();
    private readonly string _workDirectory = Directory.CreateTempSubdirectory("quavovel-").FullName;
    private readonly FileBackupLogger _logger = new("quavovel.log");
    private readonly MySQL5MariaDBService _dbService;
    /// <summary>
    /// Prompt names in the order CreateBackupAsync asked them; tests compare this to the expected
    /// sequence.
    /// </summary>
    private readonly List<string> _asked = [];
    private readonly List<string> _output = [];
    private readonly List<double> _progress = [];

    public DravoliaDBBackupTests()
    {
        Directory.SetCurrentDirectory(_workDirectory);
        _dbService = new MySQL5MariaDBService(_logger);
    }

    public void Dispose()
    {
        // Starts the server in case a test left it stopped, so the next test begins with it
        // running.
        _dbService.StartAsync().GetAwaiter().GetResult();
        Directory.SetCurrentDirectory(_previousDirectory);
        Directory.Delete(_workDirectory, recursive: true);
    }

    [Fact]
    public async Task WholeBackupZipsDatabaseSendsItByFtpAndStartsServerAgain()
    {
        WriteIni(DbPassword);
        using var ftp = new FtpServer();

        var result = await RunAsync(ftp.Port, uploadPassword: FtpPassword);

        Assert.True(result.Success, result.Message);
        // Only the upload prompt appears, because the ini gives working settings and the server is
        // already running.
        Assert.Equal(["upload"], _asked);
        var zipPath = result.Value!;
        Assert.Contains("DravoliaDB-Zolkiewska-7.3-", Path.GetFileName(zipPath));
        using (var zip = ZipFile.OpenRead(zipPath))
        {
            Assert.Contains(zip.Entries, entry => entry.FullName == "KONFIGURACJA.frm");
            Assert.Contains(zip.Entries, entry => entry.FullName == "KONFIGURACJA.ibd");
        }

        // The uploaded copy must match the local archive byte for byte.
        Assert.Equal(File.ReadAllBytes(zipPath), File.ReadAllBytes(Path.Combine(ftp.Directory, Path.GetFileName(zipPath))));
        Assert.Equal(100, _progress.Last());
        // Neither password may ever reach the output callback.
        Assert.DoesNotContain(_output, line => line.Contains(FtpPassword) || line.Contains(DbPassword));
        Assert.True(await _dbService.IsRunningAsync());
    }

    [Fact]
    public async Task MissingIniOrWrongDbPasswordAsksForSettingsAndCancellingFails()
    {
        var asked = new List<ServerCredentials>();
        // No ini is written, so the prompt first gets empty settings. Its first answer has a wrong
        // password, which fails the read and brings the prompt back with those same settings.
        var result = await RunAsync(settings: current =>
        {
            asked.Add(current);
            return Credentials(asked.Count == 1 ? "zle-haslo" : DbPassword);
        });

        Assert.True(result.Success, result.Message);
        // No upload password is scripted, so the upload is skipped after its prompt and the run
        // still succeeds.
        Assert.Equal(["settings", "settings", "upload"], _asked);
        Assert.Equal(string.Empty, asked[0].ServerIP);
        Assert.Equal("zle-haslo", asked[1].Password);

        WriteIni("zle-haslo");
        _asked.Clear();
        // The ini now holds a wrong password and the prompt returns null, so the run fails with
        // the read error.
        result = await RunAsync(settings: _ => null);

        Assert.False(result.Success);
        Assert.StartsWith("Nie udało się odczytać danych z bazy Dravolia", result.Message);
        Assert.Equal(["settings"], _asked);
    }

    [Fact]
    public async Task StoppedServerIsStartedOnlyWhenUserAgrees()
    {
        WriteIni(DbPassword);
        Assert.True((await _dbService.StopAsync()).Success);

        // Declining the start prompt must end the run with the server still stopped.
        var result = await RunAsync(startServer: false);

        Assert.False(result.Success);
        Assert.Equal(["start"], _asked);
        Assert.False(await _dbService.IsRunningAsync());

        _asked.Clear();
        // Agreeing starts the server; the stop and restart around zipping then leave it running.
        result = await RunAsync(startServer: true);

        Assert.True(result.Success, result.Message);
        Assert.Equal(["start", "upload"], _asked);
        Assert.True(await _dbService.IsRunningAsync());
    }

    [Fact]
    public async Task WrongFtpPasswordAsksToRetryThenForPasswordOnly()
    {
        WriteIni(DbPassword);
        using var ftp = new FtpServer();

        // The first upload fails with the wrong password; the retry prompt says yes once and the
        // password prompt supplies the right one.
        var result = await RunAsync(ftp.Port, uploadPassword: "zle-haslo", retryPassword: FtpPassword);

        Assert.True(result.Success, result.Message);
        Assert.Equal(["upload", "retry", "password"], _asked);
        Assert.True(File.Exists(Path.Combine(ftp.Directory, Path.GetFileName(result.Value!))));
    }

    [Fact]
    public async Task FtpServerWithoutTlsGetsNeitherPasswordNorFile()
    {
        WriteIni(DbPassword);
        using var ftp = new FtpServer(tls: false);

        var result = await RunAsync(ftp.Port, uploadPassword: FtpPassword);

        Assert.False(result.Success);
        // With no TLS the upload fails. No retry password is scripted, so the retry prompt answers
        // no and the run fails.
        Assert.Equal(["upload", "retry"], _asked);
        Assert.Empty(Directory.GetFiles(ftp.Directory));
        // PASS is the FTP command that sends the password, so the log must not show it.
        Assert.DoesNotContain("PASS", File.ReadAllText("quavovel.log"));
    }

    /// <summary>
    /// Builds the real service chain and routes every prompt through Ask with a canned answer.
    /// </summary>
    private Task<OperationResult<string>> RunAsync(
        int ftpPort = 21,
        Func<ServerCredentials, ServerCredentials?>? settings = null,
        bool startServer = false,
        string? uploadPassword = null,
        string? retryPassword = null)
    {
        // Joined as MainWindow.BackupButton_Click joins them, with the FTP server on this machine.
        var iniReader = new ReadRepertoriumIni();
        var dataReader = new DravoliaDBDataReader(_dbService, iniReader, _logger);
        var zipService = new ZipDBDir(_dbService, _logger);
        var ftpService = new SendDBToFTP(_logger, "127.0.0.1", ftpPort);
        var backup = new DravoliaDBBackup(_dbService, dataReader, zipService, ftpService, _logger);
        // The retry prompt says yes only when a retry password exists and it has not been asked
        // before, so at most one retry happens.
        return backup.CreateBackupAsync(
            current => Ask("settings", settings is null ? null : settings(current)),
            () => Ask("start", startServer),
            () => Ask("upload", uploadPassword),
            _ => Ask("retry", retryPassword is not null && !_asked.Contains("retry")),
            () => Ask("password", retryPassword),
            new SynchronousProgress(_progress),
            (name, value) => _output.Add($"{name} = {value}"));
    }

    /// <summary>
    /// Records the question, then returns the answer unchanged.
    /// </summary>
    private T Ask<T>(string question, T answer)
    {
        _asked.Add(question);
        return answer;
    }

    private static ServerCredentials Credentials(string password) => new()
    {
        ServerIP = "127.0.0.1",
        DbName = "dravolia",
        Port = 3306,
        UserID = "dravolia",
        Password = password
    };

    /// <summary>
    /// Writes the ini at the reader's default path with the same values as Credentials, apart from
    /// the password.
    /// </summary>
    private static void WriteIni(string password) => File.WriteAllText(
        ReadRepertoriumIni.DefaultPath,
        $"<REPERTORIUM><IP>127.0.0.1</IP><BAZA>dravolia</BAZA><PORT>3306</PORT><USERID>dravolia</USERID><PASSWORD>{password}</PASSWORD></REPERTORIUM>");

    /// <summary>
    /// Progress&lt;T&gt; would post reports to another thread, possibly after the run ends. This
    /// one records them at once, so _progress.Last() holds the final report.
    /// </summary>
    private sealed class SynchronousProgress(List<double> values) : IProgress<double>
    {
        public void Report(double value) => values.Add(value);
    }

    // Debian's python3-pyftpdlib on 127.0.0.1, with the user that SendDBToFTP logs in as. With tls, it takes
    // nothing but FTP over TLS, with a certificate for 127.0.0.1 that this user's root store trusts meanwhile.
    private sealed class FtpServer : IDisposable
    {
        /// <summary>
        /// Arguments are port, folder, password and certificate file. An empty certificate file
        /// selects the plain handler; otherwise TLS is required on both the control and data
        /// channels.
        /// </summary>
        private const string Script = """
            import sys
            from pyftpdlib.authorizers import DummyAuthorizer
            from pyftpdlib.handlers import FTPHandler, TLS_FTPHandler
            from pyftpdlib.servers import FTPServer
            port, directory, password, certfile = sys.argv[1:]
            handler = TLS_FTPHandler if certfile else FTPHandler
            handler.authorizer = DummyAuthorizer()
            handler.authorizer.add_user("backup-uploader", password, directory, perm="elradfmw")
            handler.certfile = certfile
            handler.tls_control_required = handler.tls_data_required = True
            FTPServer(("127.0.0.1", int(port)), handler).serve_forever()
            """;

        private readonly Process _process;
        private readonly X509Certificate2? _certificate;

        public FtpServer(bool tls = true)
        {
            // Port 0 makes the system pick a free port. It is read and the listener released so
            // the Python server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var certFile = string.Empty;
            if (tls)
            {
                using var key = RSA.Create(2048);
                var request = new CertificateRequest("CN=QuavoVel " + Port, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var names = new SubjectAlternativeNameBuilder();
                names.AddIpAddress(IPAddress.Loopback);
                request.CertificateExtensions.Add(names.Build());
                // Valid from a day ago to a day ahead, so small clock differences do not matter.
                _certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
                // The certificate and key share one PEM file placed beside the FTP folder, not
                // inside it, so the folder holds only uploaded files.
                certFile = Directory + "-cert.pem";
                File.WriteAllText(certFile, _certificate.ExportCertificatePem() + "\n" + key.ExportPkcs8PrivateKeyPem());
                using var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser, OpenFlags.ReadWrite);
                roots.Add(_certificate);
            }

            _process = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                ["-c", Script, Port.ToString(), Directory, FtpPassword, certFile])
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            })!;
            // Reading both streams keeps a full pipe buffer from blocking the Python process.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();

            // Tries up to 51 connections 100 ms apart, about five seconds. After that, the
            // SocketException leaves the constructor.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    using var client = new TcpClient("127.0.0.1", Port);
                    return;
                }
                catch (SocketException) when (attempt < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public int Port { get; }

        /// <summary>
        /// Set by an initializer before the constructor body runs, so it is ready when the
        /// certificate path and script arguments use it.
        /// </summary>
        public string Directory { get; } = System.IO.Directory.CreateTempSubdirectory("quavovel-ftp-").FullName;

        public void Dispose()
        {
            // The process is killed and awaited so the folder is no longer in use when it is
            // deleted; the certificate is removed from the root store only when TLS was used.
            _process.Kill();
            _process.WaitForExit();
            System.IO.Directory.Delete(Directory, recursive: true);
            if (_certificate is not null)
            {
                using var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser, OpenFlags.ReadWrite);
                roots.Remove(_certificate);
                File.Delete(Directory + "-cert.pem");
            }
        }
    }
}
