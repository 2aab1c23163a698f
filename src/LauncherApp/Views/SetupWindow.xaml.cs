/*
 * Runs a three-step first-run wizard: language, storage folder, then acceptance of the terms.
 * _step selects which panel is visible, and Render rewrites every label in English or Ukrainian
 * whenever the step or language changes. On the last step, OnNext initializes storage in the
 * chosen folder, writes the setup settings and raises Completed. Any failure is logged and shown
 * in the error bar.
 */
using AILauncher.Core.Configuration;
using AILauncher.Infrastructure.Diagnostics;
using AILauncher.Infrastructure.Storage;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Threading;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace AILauncher.App;

public sealed partial class SetupWindow : Window
{
    private readonly IConfigurationService _configuration;
    /// <summary>
    /// Ranges from 0 to 2 (language, storage, terms): OnNext increments it only while it is below
    /// 2, and OnBack decrements it, with Back hidden on step 0.
    /// </summary>
    private int _step;
    /// <summary>
    /// True when Ukrainian is selected, and every text in Render chooses between the two languages
    /// on it.
    /// </summary>
    private bool _uk;
    public event EventHandler? Completed;

    public SetupWindow(IConfigurationService configuration, string databasePath)
    {
        _configuration = configuration;
        InitializeComponent();
        Title = "oblerel";
        // Any override starting with "uk" selects Ukrainian, and anything else selects English.
        _uk = Microsoft.Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride.StartsWith("uk", StringComparison.OrdinalIgnoreCase);
        SetupLanguage.SelectedIndex = _uk ? 1 : 0;
        // The handler is attached after SelectedIndex is set, so the initial selection does not
        // run OnLanguageChanged.
        SetupLanguage.SelectionChanged += OnLanguageChanged;
        StoragePath.Text = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "oblerel");
        Render();
    }

    private void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        _uk = SetupLanguage.SelectedIndex == 1;
        // Sets the app-wide language override to match the choice, and Render then updates the
        // visible texts.
        Microsoft.Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride = _uk ? "uk" : "en";
        Render();
    }

    private void Render()
    {
        Heading.Text = _step switch { 0 => _uk ? "Оберіть мову" : "Choose your language", 1 => _uk ? "Де зберігати нейромережі?" : "Where should models be stored?", _ => _uk ? "Умови використання" : "Terms of use" };
        StorageHint.Text = _uk ? "Оберіть папку для моделей, завантажень і результатів. Моделі встановлюються пізніше у розділі «Нейромережі»." : "Choose a folder for models, downloads and outputs. Install models later in the Models section.";
        BrowseButton.Content = _uk ? "Обрати папку…" : "Browse…";
        AgreementText.Text = _uk ? "Ви керуєте локальними моделями та відповідаєте за їх використання. Перед завантаженням кожної моделі перевірте її ліцензію. Віддалений доступ вимкнено за замовчуванням. Обліковий запис не потрібен." : "You control local models and are responsible for their use. Review each model’s license before downloading. Remote access is off by default. No account is required.";
        PrivacyConsent.Content = _uk ? "Я приймаю ці умови" : "I accept these terms";
        NextButton.Content = _step == 2 ? (_uk ? "Відкрити застосунок" : "Open application") : (_uk ? "Далі" : "Next");
        BackButton.Content = _uk ? "Назад" : "Back";
        BackButton.Visibility = _step == 0 ? Visibility.Collapsed : Visibility.Visible;
        LanguagePanel.Visibility = _step == 0 ? Visibility.Visible : Visibility.Collapsed;
        StoragePanel.Visibility = _step == 1 ? Visibility.Visible : Visibility.Collapsed;
        AgreementPanel.Visibility = _step == 2 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void OnBrowse(object sender, RoutedEventArgs e)
    {
        try
        {
            var picker = new FolderPicker { FileTypeFilter = { "*" } };
            // The picker must be tied to this window's handle before it can be shown from a
            // desktop window. A cancelled pick returns null and leaves the path unchanged.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            var folder = await picker.PickSingleFolderAsync();
            if (folder is not null) StoragePath.Text = folder.Path;
        }
        catch (Exception error) { ShowError(error); }
    }

    private void OnBack(object sender, RoutedEventArgs e) { _step--; SetupError.IsOpen = false; Render(); }

    private async void OnNext(object sender, RoutedEventArgs e)
    {
        SetupError.IsOpen = false;
        try
        {
            // Step 1 requires a fully qualified path that is not a drive root. For example, "C:\"
            // trims to "C:" and equals its trimmed root "C:", so it is rejected. "C:\Models\"
            // becomes "C:\Models", which differs from the root, so it passes.
            if (_step == 1)
            {
                var trimmed = StoragePath.Text.Trim();
                if (!System.IO.Path.IsPathFullyQualified(trimmed) ||
                    System.IO.Path.GetFullPath(trimmed).TrimEnd(System.IO.Path.DirectorySeparatorChar) ==
                        System.IO.Path.GetPathRoot(trimmed)?.TrimEnd(System.IO.Path.DirectorySeparatorChar))
                    throw new InvalidOperationException(_uk
                        ? "Оберіть повний шлях до папки, а не корінь диска."
                        : "Choose a full folder path, not a drive root.");
                // Writes the normalized path back, so the final step stores the full form.
                StoragePath.Text = System.IO.Path.GetFullPath(trimmed);
            }
            // Steps 0 and 1 only advance, and the setup work below runs only on step 2.
            if (_step < 2) { _step++; Render(); return; }
            if (!PrivacyConsent.IsChecked.GetValueOrDefault())
                throw new InvalidOperationException(_uk ? "Прийміть умови, щоб продовжити." : "Accept the terms to continue.");
            // Both buttons are disabled during the async work so repeated clicks cannot rerun
            // setup, and finally re-enables them whether setup succeeds or fails.
            NextButton.IsEnabled = false;
            BackButton.IsEnabled = false;
            var storage = new StorageManager();
            // Storage is initialized before any setting is written, so a failure here leaves
            // setup.complete unset. setup.complete is written last, after the other settings.
            await storage.InitializeAsync(StoragePath.Text, CancellationToken.None);
            await _configuration.SetAsync("storage.root", StoragePath.Text, CancellationToken.None);
            await _configuration.SetAsync("language", _uk ? "uk" : "en", CancellationToken.None);
            await _configuration.SetAsync("remote.access.requested", "false", CancellationToken.None);
            await _configuration.SetAsync("setup.complete", "true", CancellationToken.None);
            // Raised only after every setting has been saved.
            Completed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception error) { ShowError(error); }
        finally { NextButton.IsEnabled = true; BackButton.IsEnabled = true; }
    }

    private void ShowError(Exception error)
    {
        // Logs the exception under the local application data "AI Launcher\logs" folder, then
        // shows its message in the error bar.
        new CrashLogWriter(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AI Launcher", "logs")).Write(nameof(SetupWindow), error);
        SetupError.Message = error.Message;
        SetupError.IsOpen = true;
    }
}
