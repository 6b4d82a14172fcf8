/*
 * Fills an about window with version, runtime, operating system, processor and data folder details
 * when it is created, and lets the user copy those displayed values to the clipboard as plain
 * text.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using PostgreSqlStudio.Services;

namespace PostgreSqlStudio.Dialogs;

public partial class AboutDialog : Window
{
    public AboutDialog()
    {
        InitializeComponent();
        Owner = Application.Current.MainWindow;

        var version = Assembly.GetExecutingAssembly().GetName().Version;
        VersionText.Text = $"Version {version?.Major}.{version?.Minor}.{version?.Build}";
        RuntimeText.Text = RuntimeInformation.FrameworkDescription;
        OsText.Text = RuntimeInformation.OSDescription;
        ProcessText.Text = $"{RuntimeInformation.ProcessArchitecture} · {Environment.ProcessorCount} logische Prozessoren";
        // The build time shown is the assembly file's last write time, so copying or reinstalling
        // the file changes it.
        BuildText.Text = GetBuildTime().ToString("dd.MM.yyyy HH:mm:ss");
        DataPathText.Text = AppPaths.DataDirectory;
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        var builder = new StringBuilder();
        builder.AppendLine("PostgreSQL Studio");
        // The copied lines are read from the text blocks the constructor filled, so they match
        // what the dialog shows.
        builder.AppendLine(VersionText.Text);
        builder.AppendLine($"Laufzeit: {RuntimeText.Text}");
        builder.AppendLine($"Betriebssystem: {OsText.Text}");
        builder.AppendLine($"Prozess: {ProcessText.Text}");
        builder.AppendLine($"Build: {BuildText.Text}");
        builder.AppendLine($"Datenspeicher: {DataPathText.Text}");
        Clipboard.SetText(builder.ToString());
        MessageDialog.ShowSuccess("Kopiert", "Die Systeminformationen wurden in die Zwischenablage kopiert.");
    }

    private static DateTime GetBuildTime()
    {
        try
        {
            return File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location);
        }
        catch
        {
            // Any failure reading the file time yields DateTime.MinValue, which is displayed as
            // 01.01.0001 00:00:00.
            return DateTime.MinValue;
        }
    }
}
