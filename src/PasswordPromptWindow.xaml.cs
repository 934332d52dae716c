/*
 * Modal password box. Password reads the control live, so callers read it after ShowDialog returns
 * true and treat any other result as cancel.
 */
using System.Windows;

namespace QuavoVel;

public partial class PasswordPromptWindow
{
    public PasswordPromptWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => PasswordInput.Focus();
    }

    public string Password => PasswordInput.Password;

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
