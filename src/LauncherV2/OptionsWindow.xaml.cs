using System.IO;
using System.Windows;
using static LauncherV2.ba.bp;

namespace LauncherV2;

/// <summary>
/// Edits the two values that LauncherSettings.Load reads. MainWindow keeps the settings it loaded,
/// so saved values take effect the next time the launcher starts.
/// </summary>
public partial class OptionsWindow : Window
{
    private readonly string _configPath;

    public OptionsWindow(string configPath, LauncherSettings settings)
    {
        InitializeComponent();
        _configPath = configPath;
        PatchBaseBox.Text = settings.PatchBase;
        BuildTypeBox.Text = settings.BuildType;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // The existing file is loaded first so its other sections and keys are written back.
        var ini = File.Exists(_configPath) ? IniFile.Load(_configPath) : new IniFile();
        ini.Write(w(), X(), PatchBaseBox.Text);
        ini.Write(w(), x(), BuildTypeBox.Text);
        ini.Save(_configPath);
        Close();
    }
}
