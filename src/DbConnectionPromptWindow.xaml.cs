/*
 * Dialog that shows existing connection settings for editing. Only when OK passes validation does
 * it expose a new, trimmed ServerCredentials through Credentials, so callers read it after
 * ShowDialog returns true.
 */
using System;
using System.Windows;
using QuavoVel.Backup;

namespace QuavoVel;

/// <summary>
/// Interaction logic for DbConnectionPromptWindow.xaml
/// </summary>
public partial class DbConnectionPromptWindow : Window
{
    /// <summary>
    /// Stays an empty default object unless OK succeeds, so it has meaning only after a true dialog
    /// result.
    /// </summary>
    public ServerCredentials Credentials { get; private set; } = new ServerCredentials();
    
    public DbConnectionPromptWindow(ServerCredentials credentials)
    {
        InitializeComponent();
        
        ServerIpInput.Text = credentials.ServerIP;
        DbNameInput.Text = credentials.DbName;
        PortInput.Text = credentials.Port.ToString();
        UserIdInput.Text = credentials.UserID;
        PasswordInput.Password = credentials.Password;

        // Deferred to Loaded so focus lands once the window is on screen.
        Loaded += (_, _) => ServerIpInput.Focus();
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(ServerIpInput.Text) ||
            string.IsNullOrWhiteSpace(DbNameInput.Text) ||
            string.IsNullOrWhiteSpace(UserIdInput.Text))
        {
            MessageBox.Show(this, "Uzupełnij ServerIP, DbName i UserID.", "Połączenie DB", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The port is trimmed before parsing, so " 3306 " gives 3306. "0", "70000" or "abc" are
        // rejected and the dialog stays open.
        if (!int.TryParse(PortInput.Text.Trim(), out var port) || port <= 0 || port > 65535)
        {
            MessageBox.Show(this, "Port musi być liczbą od 1 do 65535.", "Połączenie DB", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Text fields are trimmed; the password is kept exactly as typed.
        Credentials = new ServerCredentials
        {
            ServerIP = ServerIpInput.Text.Trim(),
            DbName = DbNameInput.Text.Trim(),
            Port = port,
            UserID = UserIdInput.Text.Trim(),
            Password = PasswordInput.Password
        };

        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
