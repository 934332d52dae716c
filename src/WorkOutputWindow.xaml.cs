/*
 * Standalone window that keeps a timestamped list of named values. Each append adds to a buffer
 * and rewrites the text box from it, and the update is marshalled to the UI thread through the
 * Dispatcher so background code may call it. Values are formatted the same way as in MainWindow's
 * output panel.
 */
using System;
using System.Text;
using System.Windows;

namespace QuavoVel;

/// <summary>
/// Interaction logic for WorkOutputWindow.xaml
/// </summary>
public partial class WorkOutputWindow : Window
{
    private readonly StringBuilder _output = new();

    public WorkOutputWindow()
    {
        InitializeComponent();
    }

    public void AppendLine(string text)
    {
        Dispatcher.Invoke(() =>
        {
            _output.AppendLine($"[{DateTime.Now:HH:mm:ss}] {text}");
            OutputText.Text = _output.ToString();
            OutputText.ScrollToEnd();
        });
    }

    public void AppendValue(string name, object? value)
    {
        AppendLine($"{name} = {FormatValue(value)}");
    }

    /// <summary>
    /// Null shows &lt;null&gt; and an empty string shows "" so blank values stay visible.
    /// </summary>
    private static string FormatValue(object? value)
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

    private void ClearButton_Click(object sender, RoutedEventArgs e)
    {
        // Both the buffer and the text box are cleared so later appends start fresh.
        _output.Clear();
        OutputText.Clear();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
