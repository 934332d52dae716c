/*
 * Uploads a local file over explicit FTPS, by default to the host, port and user in the constants,
 * driving the control channel through the nested FtpControlConnection. UploadAsync runs a fixed
 * sequence: connect, AUTH TLS, log in, PBSZ/PROT P, binary mode, passive data connection, STOR,
 * stream the file while reporting percent progress, then compare the server's SIZE with the local
 * length. Each reply is checked against expected codes, and an unexpected one throws
 * InvalidOperationException. That exception, along with I/O, socket, timeout and TLS errors, is
 * logged and turned into a failed OperationResult. Every command and reply is logged, with the
 * PASS argument masked.
 */
using System.Globalization;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;

namespace QuavoVel.Backup;

public sealed class SendDBToFTP
{
    private const string Host = "ftp.cluster106.hosting.ovh.net";
    private const int Port = 21;
    private const string User = "backup-uploader";
    private readonly FileBackupLogger _logger;
    private readonly string _host;
    private readonly int _port;

    /// <summary>
    /// Host and port can be overridden, but the login user is always the User constant.
    /// </summary>
    public SendDBToFTP(FileBackupLogger logger, string host = Host, int port = Port)
    {
        _logger = logger;
        _host = host;
        _port = port;
    }

    /// <summary>
    /// Both input checks run before any network activity. Progress values are percentages from 0 to
    /// 100 of the local file length.
    /// </summary>
    public async Task<OperationResult> UploadAsync(string filePath, string password, IProgress<double> progress, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(filePath))
        {
            return OperationResult.Fail("Nie znaleziono pliku ZIP: " + filePath);
        }

        if (string.IsNullOrWhiteSpace(password))
        {
            return OperationResult.Fail("Nie podano hasła FTP.");
        }

        var localFile = new FileInfo(filePath);
        // Only the bare file name is sent, so the file lands in the server's current directory
        // after login.
        var remoteFileName = localFile.Name;

        try
        {
            // The using declaration disposes the control connection on every return path,
            // including the early return on a size mismatch.
            using var control = new FtpControlConnection(_host, _port, _logger);
            await control.ConnectAsync(cancellationToken);
            await control.ExpectAsync("220", cancellationToken);
            await control.CommandAsync("AUTH TLS", cancellationToken);
            await control.ExpectAsync("234", cancellationToken);
            await control.StartTlsAsync(cancellationToken);

            await control.CommandAsync("USER " + User, cancellationToken);
            // 230 means the server accepted the user without a password, so PASS is sent only for
            // 331. LastCode holds the code ExpectAnyAsync just read.
            await control.ExpectAnyAsync(["331", "230"], cancellationToken);
            if (control.LastCode == "331")
            {
                await control.CommandAsync("PASS " + password, cancellationToken);
                await control.ExpectAsync("230", cancellationToken);
            }

            // PBSZ 0 must come before PROT P. PROT P requires the data connection to use TLS,
            // which is why the data stream is authenticated below.
            await control.CommandAsync("PBSZ 0", cancellationToken);
            await control.ExpectAsync("200", cancellationToken);
            await control.CommandAsync("PROT P", cancellationToken);
            await control.ExpectAsync("200", cancellationToken);

            // Binary mode keeps the byte count unchanged, so the SIZE comparison after upload is
            // meaningful.
            await control.CommandAsync("TYPE I", cancellationToken);
            await control.ExpectAsync("200", cancellationToken);

            // PASV and the TCP connect happen before STOR. The TLS handshake on the data socket
            // waits for the 125/150 preliminary reply.
            using var dataClient = await control.OpenPassiveDataConnectionAsync(cancellationToken);
            await control.CommandAsync("STOR " + remoteFileName, cancellationToken);
            await control.ExpectAnyAsync(["125", "150"], cancellationToken);

            await using (var dataStream = await control.AuthenticateAsync(dataClient.GetStream(), cancellationToken))
            await using (var source = File.OpenRead(filePath))
            {
                // Example: for a 200000-byte file, the first 81920-byte chunk reports 40.96. An
                // empty file breaks out on the first read without reporting or dividing.
                var buffer = new byte[81920];
                long uploaded = 0;
                while (true)
                {
                    var read = await source.ReadAsync(buffer, cancellationToken);
                    if (read == 0)
                    {
                        break;
                    }

                    await dataStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    uploaded += read;
                    progress.Report(uploaded * 100.0 / localFile.Length);
                }

                // Closing TLS and then the data stream signals the end of the file, and the server
                // sends 226 only after that.
                await dataStream.ShutdownAsync();
            }

            await control.ExpectAsync("226", cancellationToken);
            await control.CommandAsync("SIZE " + remoteFileName, cancellationToken);
            var response = await control.ExpectAsync("213", cancellationToken);
            // ParseSize throws InvalidOperationException on a malformed reply, which the catch
            // below handles.
            var remoteSize = ParseSize(response);
            if (remoteSize != localFile.Length)
            {
                return OperationResult.Fail($"Rozmiar pliku lokalnego i zdalnego jest różny. Lokalnie: {localFile.Length}, FTP: {remoteSize}.");
            }

            await control.CommandAsync("QUIT", cancellationToken);
            await control.ExpectAsync("221", cancellationToken);
            // The final report of 100 also covers an empty file, which never reported inside the
            // loop.
            progress.Report(100);
            return OperationResult.Ok("Dane zostały przesłane do serwisu.");
        }
        catch (Exception ex) when (ex is IOException or SocketException or TimeoutException or InvalidOperationException or AuthenticationException)
        {
            _logger.Error("Błąd wysyłki FTP.", ex);
            return OperationResult.Fail("Nie udało się wysłać pliku na FTP: " + ex.Message);
        }
    }

    /// <summary>
    /// Example: "213 1048576" gives 1048576. A reply whose first token is not exactly "213", or
    /// whose second token is not an integer, throws.
    /// </summary>
    private static long ParseSize(string response)
    {
        var parts = response.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 || parts[0] != "213" || !long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var size))
        {
            throw new InvalidOperationException("Nieprawidłowa odpowiedź SIZE FTP: " + response);
        }

        return size;
    }

    /// <summary>
    /// Owns the TCP client and an ASCII reader/writer pair over whichever stream is current.
    /// ConnectAsync must run first, otherwise CommandAsync and reads throw
    /// InvalidOperationException.
    /// </summary>
    private sealed class FtpControlConnection : IDisposable
    {
        private readonly string _host;
        private readonly int _port;
        private readonly FileBackupLogger _logger;
        private TcpClient? _client;
        private StreamReader? _reader;
        private StreamWriter? _writer;

        /// <summary>
        /// Set on every reply read through ExpectAnyAsync, even one that then fails the
        /// expected-code check.
        /// </summary>
        public string LastCode { get; private set; } = string.Empty;

        public FtpControlConnection(string host, int port, FileBackupLogger logger)
        {
            _host = host;
            _port = port;
            _logger = logger;
        }

        public async Task ConnectAsync(CancellationToken cancellationToken)
        {
            _client = new TcpClient();
            await _client.ConnectAsync(_host, _port, cancellationToken);
            UseStream(_client.GetStream());
        }

        // After "AUTH TLS" the commands, the password and the replies go through TLS.
        public async Task StartTlsAsync(CancellationToken cancellationToken)
        {
            UseStream(await AuthenticateAsync(_client!.GetStream(), cancellationToken));
        }

        /// <summary>
        /// CRLF line endings and AutoFlush make each command go out immediately as a complete FTP
        /// line.
        /// </summary>
        private void UseStream(Stream stream)
        {
            _reader = new StreamReader(stream, Encoding.ASCII);
            _writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
        }

        /// <summary>
        /// Used both to upgrade the control stream and to wrap the data stream. TargetHost is the
        /// configured host, and with no validation callback SslStream's default certificate checks
        /// apply.
        /// </summary>
        public async Task<SslStream> AuthenticateAsync(Stream stream, CancellationToken cancellationToken)
        {
            var tls = new SslStream(stream);
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = _host }, cancellationToken);
            return tls;
        }

        public async Task CommandAsync(string command, CancellationToken cancellationToken)
        {
            if (_writer is null)
            {
                throw new InvalidOperationException("Brak aktywnego połączenia FTP.");
            }

            // The PASS argument is masked in the log, and the match is case-insensitive.
            _logger.Info(command.StartsWith("PASS ", StringComparison.OrdinalIgnoreCase) ? "FTP > PASS ********" : "FTP > " + command);
            await _writer.WriteLineAsync(command.AsMemory(), cancellationToken);
        }

        public async Task<string> ExpectAsync(string expectedCode, CancellationToken cancellationToken)
            => await ExpectAnyAsync([expectedCode], cancellationToken);

        /// <summary>
        /// Reads one complete reply, possibly multi-line, and returns its full text when the code
        /// is among those expected.
        /// </summary>
        public async Task<string> ExpectAnyAsync(string[] expectedCodes, CancellationToken cancellationToken)
        {
            var response = await ReadResponseAsync(cancellationToken);
            var code = GetResponseCode(response);
            LastCode = code;
            if (!expectedCodes.Contains(code))
            {
                throw new InvalidOperationException("FTP zwrócił nieoczekiwaną odpowiedź: " + response);
            }

            return response;
        }

        private async Task<string> ReadResponseAsync(CancellationToken cancellationToken)
        {
            // FTP multiline responses start with "123-" and end with "123 ".
            var first = await ReadSingleLineAsync(cancellationToken);
            var code = GetResponseCode(first);
            // A reply is single-line unless the fourth character is '-'. For example,
            // "220-Welcome" keeps reading until a line starts with "220 ".
            if (first.Length < 4 || first[3] != '-')
            {
                return first;
            }

            var response = new StringBuilder(first);
            string line;
            // Continuation lines are joined with newlines. The loop stops only on the line
            // starting with the same code plus a space.
            do
            {
                line = await ReadSingleLineAsync(cancellationToken);
                response.AppendLine();
                response.Append(line);
            }
            while (!line.StartsWith(code + " ", StringComparison.Ordinal));

            return response.ToString();
        }

        /// <summary>
        /// Sends PASV, parses the server-given address, and opens a plain TCP connection to it. The
        /// caller adds TLS later.
        /// </summary>
        public async Task<TcpClient> OpenPassiveDataConnectionAsync(CancellationToken cancellationToken)
        {
            await CommandAsync("PASV", cancellationToken);
            var response = await ExpectAsync("227", cancellationToken);
            var endpoint = ParsePassiveEndpoint(response);
            var dataClient = new TcpClient();
            await dataClient.ConnectAsync(endpoint.Host, endpoint.Port, cancellationToken);
            return dataClient;
        }

        public void Dispose()
        {
            _reader?.Dispose();
            _writer?.Dispose();
            _client?.Dispose();
        }

        private static (string Host, int Port) ParsePassiveEndpoint(string response)
        {
            var leftParen = response.IndexOf('(');
            var rightParen = response.IndexOf(')');
            if (leftParen < 0 || rightParen <= leftParen)
            {
                throw new InvalidOperationException("Nieprawidłowa odpowiedź PASV FTP: " + response);
            }

            var values = response[(leftParen + 1)..rightParen]
                .Split(',', StringSplitOptions.None)
                .Select(value => int.Parse(value, CultureInfo.InvariantCulture))
                .ToArray();
            if (values.Length != 6)
            {
                throw new InvalidOperationException("Nieprawidłowy adres PASV FTP: " + response);
            }

            return ($"{values[0]}.{values[1]}.{values[2]}.{values[3]}", values[4] * 256 + values[5]);
        }

        private async Task<string> ReadSingleLineAsync(CancellationToken cancellationToken)
        {
            if (_reader is null)
            {
                throw new InvalidOperationException("Brak aktywnego połączenia FTP.");
            }

            var line = await _reader.ReadLineAsync(cancellationToken);
            // A null line means the server closed the stream, which is reported as an IOException
            // so the upload's catch handles it.
            if (line is null)
            {
                throw new IOException("Serwer FTP zamknął połączenie.");
            }

            line = NormalizeResponseLine(line);
            _logger.Info("FTP < " + line);
            return line;
        }

        private static string NormalizeResponseLine(string line)
        {
            // Some FTP servers/clients prepend BOM or other ignorable characters.
            // They must not be treated as part of the three-digit FTP status code.
            line = line.Trim('\uFEFF', '\u200B');

            // After those characters are trimmed from both ends, leading control and whitespace
            // characters are also skipped. For example, "\t 226 Done" becomes "226 Done", while
            // trailing characters are kept.
            var start = 0;
            while (start < line.Length && (char.IsControl(line[start]) || char.IsWhiteSpace(line[start])))
            {
                start++;
            }

            return start == 0 ? line : line[start..];
        }

        /// <summary>
        /// Only the first line counts, normalized the same way, and its first three characters must
        /// be digits. For example, "150 Opening" gives "150".
        /// </summary>
        private static string GetResponseCode(string response)
        {
            var firstLine = response.Split(["\r\n", "\n"], StringSplitOptions.None)[0];
            firstLine = NormalizeResponseLine(firstLine);

            if (firstLine.Length < 3 || !char.IsDigit(firstLine[0]) || !char.IsDigit(firstLine[1]) || !char.IsDigit(firstLine[2]))
            {
                throw new InvalidOperationException("FTP zwrócił odpowiedź bez kodu statusu: " + response);
            }

            return firstLine.Substring(0, 3);
        }
    }
}
