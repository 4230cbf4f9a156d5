namespace KeyFloat.Win;

using System.Text.Json;
using System.Windows;
using KeyFloat.Core.Services;
using KeyFloat.Win.Services;
using KeyFloat.Win.ViewModels;
using KeyFloat.Win.Views;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var license = new LicenseStore();
        var settings = new SettingsService();
        if (!license.IsActivated && new ActivationDialog(license, settings.Current.Language).ShowDialog() != true)
        {
            Shutdown();
            return;
        }

        ShortcutRepository repository;
        try
        {
            repository = ShortcutRepository.Load(Path.Combine(AppContext.BaseDirectory, "Data", "shortcuts.json"));
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or JsonException)
        {
            MessageBox.Show(exception.Message, "KeyFloat", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
            return;
        }

        var viewModel = new MainViewModel(
            repository, settings, new SubmissionService(), new StartupService(), new UpdateService());
        MainWindow = new MainWindow(viewModel, settings);
        // The activation dialog has closed; from here the app lives as long as its main window.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        MainWindow.Show();
    }
}
