/*
 * Runs the launcher's main window: it probes three local HTTP services and shows their health,
 * lets the user switch the local API server on or off and copy its key, installs catalog models,
 * starts and stops one chosen startup text model, holds a non-streaming chat on port 19435, and
 * shows hardware telemetry. The constructor builds the LocalServerManager and starts status,
 * catalog and language loading; choosing a navigation item toggles page visibility and loads data
 * for that page. EnsureRuntimeManagerAsync creates the runtime manager once, and the install and
 * startup paths share it, each acquiring and releasing under its own owner name. Boolean flags
 * keep handlers quiet while code sets controls itself.
 */
using System.Net.Http.Json;
using System.Collections.ObjectModel;
using System.Management;
using System.Text.Json;
using AILauncher.Application.Downloads;
using AILauncher.Application.Models;
using AILauncher.Application.Runtimes;
using AILauncher.Core.Models;
using AILauncher.Core.Networking;
using AILauncher.Infrastructure.Database;
using AILauncher.Infrastructure.Hardware;
using AILauncher.Infrastructure.Networking;
using AILauncher.Infrastructure.Processes;
using AILauncher.Infrastructure.Security;
using AILauncher.Infrastructure.Storage;
using AILauncher.Runtime;
using Clipboard = Windows.ApplicationModel.DataTransfer.Clipboard;
using DataPackage = Windows.ApplicationModel.DataTransfer.DataPackage;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Windows.ApplicationModel.Resources;
using Microsoft.Windows.Globalization;
using AILauncher.Core.Configuration;
using System.Globalization;

namespace AILauncher.App;

public sealed partial class MainWindow : Window, IDisposable
{
    /// <summary>
    /// Three-second client shared by the health probes and the tag listing, and passed to the local
    /// server manager, the runtime provider and the download managers, so a service that is down
    /// fails fast during a refresh.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Chat gets its own client with a ten-minute timeout, because a request with stream = false
    /// returns only once the whole reply has been generated.
    /// </summary>
    static readonly HttpClient ChatHttp = new() { Timeout = TimeSpan.FromMinutes(10) };
    /// <summary>
    /// Static, so every MainWindow instance in the process shares this process manager for the API
    /// server.
    /// </summary>
    static readonly ProcessManager ApiProcesses = new();
    readonly LocalServerManager _localServer;
    readonly WindowsHardwareService _hardware = new(new NvidiaSmiClient("nvidia-smi.exe"));
    readonly string _storagePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AI Launcher");
    readonly IConfigurationService _configuration;
    readonly string _databasePath;
    readonly ObservableCollection<ChatMessage> _chatMessages = [];
    readonly ResourceLoader _resources = new();
    readonly Dictionary<string, ModelDefinition> _models = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// RefreshStatusAsync sets this while it writes LocalApiToggle.IsOn, so OnLocalApiToggled
    /// ignores that change and does not start or stop the server again.
    /// </summary>
    bool _updatingServerToggle;
    /// <summary>
    /// Non-null only while an install runs; OnInstallModel uses it to allow one install at a time,
    /// and OnCancelModelInstall and Dispose use it to cancel that install.
    /// </summary>
    CancellationTokenSource? _modelInstallCancellation;
    /// <summary>
    /// This field and the next two stay null until EnsureRuntimeManagerAsync creates all three on
    /// the first ollama install or startup.
    /// </summary>
    ProcessManager? _runtimeProcesses;
    RuntimeManager? _runtimeManager;
    OllamaRuntimeProvider? _ollamaProvider;
    /// <summary>
    /// True while this window holds the "startup:text" acquisition; it decides which of the Start
    /// and Stop buttons is enabled, and StopStartupRuntimeAsync does nothing while it is false.
    /// </summary>
    bool _startupRuntimeAcquired;
    /// <summary>
    /// Raised during LoadStartupSetAsync so the selections it makes are not saved back as the
    /// user's choice.
    /// </summary>
    bool _loadingStartupSet;
    bool _disposed;
    /// <summary>
    /// Stays false until InitializeLanguageAsync has selected the saved item, so that selection is
    /// not treated as a user change.
    /// </summary>
    private bool _languageReady;

    public MainWindow(IConfigurationService configuration, string databasePath)
    {
        _configuration = configuration;
        _databasePath = databasePath;
        InitializeComponent();
        Title = "oblerel";
        // The API executable and its working directory are resolved under the app's base directory
        // "api"; secrets are stored in a "secrets" folder under the local app data path.
        _localServer = new LocalServerManager(Http, ApiProcesses, new WindowsDpapiSecretStorage(Path.Combine(_storagePath, "secrets")), Path.Combine(AppContext.BaseDirectory, "api", "oblerel.Api.exe"), Path.Combine(AppContext.BaseDirectory, "api"));
        // These three loads are started without being awaited; each one resumes on the UI thread
        // and fills its controls when it finishes.
        RefreshStatusAsync();
        LoadModelsAsync();
        InitializeLanguageAsync();
        ChatMessages.ItemsSource = _chatMessages;
        Closed += OnClosed;
    }
    
    /// <summary>
    /// Reads the saved "language" value and uses "en" when it is null, then selects the
    /// ComboBoxItem whose Tag matches it without regard to case; if nothing matches, the XAML
    /// default stays selected.
    /// </summary>
    private async Task InitializeLanguageAsync()
    {
        // Load saved language from settings (default = "en")
        var saved = await _configuration.GetAsync("language");
        var language = saved ?? "en";
    
        // Select the correct ComboBox item
        var match = LanguageChoice.Items
            .OfType<ComboBoxItem>()
            .FirstOrDefault(item => item.Tag?.ToString()
                .Equals(language, StringComparison.OrdinalIgnoreCase) == true);
    
        if (match != null)
            LanguageChoice.SelectedItem = match;
    
        _languageReady = true; // MUST be last so UI set does not trigger OnLanguageChanged
    }
    
    /// <summary>
    /// Only acts after initialization and only when the selected item's Tag is a string; it saves
    /// that tag and then sets PrimaryLanguageOverride.
    /// </summary>
    private async void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_languageReady) return;
        if (LanguageChoice.SelectedItem is not ComboBoxItem item) return;
        if (item.Tag is not string language) return;
    
        // Persist
        await _configuration.SetAsync("language", language);
    
        // Inform ApplicationLanguages that language changed
        ApplicationLanguages.PrimaryLanguageOverride = language;
    }

    /// <summary>
    /// Disabling the toggle blocks a second click while start or stop is running. The refresh in
    /// finally reads /health again and sets IsOn to the real server state, so a start that failed
    /// puts the toggle back off. Only the listed exception types are shown in the InfoBar.
    /// </summary>
    async void OnLocalApiToggled(object sender, RoutedEventArgs e)
    {
        if (_updatingServerToggle)
        {
            return;
        }
        try
        {
            LocalApiToggle.IsEnabled = false;
            if (LocalApiToggle.IsOn)
            {
                await _localServer.StartAsync();
            }
            else
            {
                await _localServer.StopAsync();
            }
            ServerError.IsOpen = false;
        }
        catch (Exception error) when (error is IOException or InvalidOperationException or TimeoutException or UnauthorizedAccessException)
        {
            ServerError.Message = error.Message;
            ServerError.IsOpen = true;
        }
        finally
        {
            LocalApiToggle.IsEnabled = true;
            await RefreshStatusAsync();
        }
    }

    async void OnShowApiKey(object sender, RoutedEventArgs e)
    {
        // Gets the existing key or makes a new one; the key goes onto the clipboard and is never
        // shown, and the dialog only confirms the copy.
        string key = await _localServer.GetOrCreateApiKeyAsync();
        DataPackage package = new();
        package.SetText(key);
        Clipboard.SetContent(package);
        ContentDialog dialog = new()
        {
            XamlRoot = Content.XamlRoot,
            Title = _resources.GetString("ApiKeyCopiedTitle"),
            Content = _resources.GetString("ApiKeyCopiedMessage"),
            CloseButtonText = _resources.GetString("CloseButton"),
        };
        await dialog.ShowAsync();
    }

    async void OnRefresh(object sender, RoutedEventArgs e)
    {
        await RefreshStatusAsync();
    }

    async void OnSelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        // A null container or null tag falls back to "dashboard". Each known tag shows exactly one
        // page, and an unknown tag hides all six.
        var tag = args.SelectedItemContainer?.Tag?.ToString() ?? "dashboard";
        DashboardPage.Visibility = tag == "dashboard" ? Visibility.Visible : Visibility.Collapsed;
        ModelsPage.Visibility = tag == "models" ? Visibility.Visible : Visibility.Collapsed;
        ChatPage.Visibility = tag == "chat" ? Visibility.Visible : Visibility.Collapsed;
        MonitoringPage.Visibility = tag == "monitoring" ? Visibility.Visible : Visibility.Collapsed;
        ServerPage.Visibility = tag == "server" ? Visibility.Visible : Visibility.Collapsed;
        SettingsPage.Visibility = tag == "settings" ? Visibility.Visible : Visibility.Collapsed;
        if (tag == "monitoring")
        {
            await RefreshMonitoringAsync();
        }

        // Loads only while the list is empty, so a first load that failed is tried again on the
        // next visit to the chat page.
        if (tag == "chat" && ChatModel.Items.Count == 0)
        {
            await LoadChatModelsAsync();
        }

        if (tag == "server")
        {
            await RefreshStatusAsync();
        }
    }

    /// <summary>
    /// Reads the "name" of each entry in the "models" array of the tag listing, drops null names
    /// and selects the first one. A failure shows up as a system chat message.
    /// </summary>
    async Task LoadChatModelsAsync()
    {
        try
        {
            using HttpResponseMessage response = await Http.GetAsync(new Uri("http://127.0.0.1:19435/api/tags"));
            response.EnsureSuccessStatusCode();
            using JsonDocument document = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync());
            // ToArray reads the names while the JsonDocument is still open; a lazy query left
            // unread would touch the document after the using block has disposed it.
            ChatModel.ItemsSource = document.RootElement.GetProperty("models").EnumerateArray()
                .Select(model => model.GetProperty("name").GetString())
                .Where(name => name is not null)
                .ToArray();
            // With no names the index is -1, which leaves nothing selected, so OnChatSend returns
            // at once until models load.
            ChatModel.SelectedIndex = ChatModel.Items.Count > 0 ? 0 : -1;
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or JsonException)
        {
            AddChat("system", error.Message);
        }
    }

    /// <summary>
    /// Sends the whole user and assistant history with each request. Blank prompts and the case
    /// with no model selected are ignored. The input is cleared and the send button disabled until
    /// the reply or the error arrives.
    /// </summary>
    async void OnChatSend(object sender, RoutedEventArgs e)
    {
        var prompt = ChatPrompt.Text.Trim();
        var model = ChatModel.SelectedItem?.ToString();
        if (prompt.Length == 0 || string.IsNullOrWhiteSpace(model))
        {
            return;
        }

        ChatPrompt.Text = string.Empty;
        AddChat("user", prompt);
        ChatThinking.IsActive = true;
        ChatSendButton.IsEnabled = false;
        try
        {
            using HttpResponseMessage response = await ChatHttp.PostAsJsonAsync("http://127.0.0.1:19435/api/chat", new
            {
                model,
                messages = _chatMessages.Where(message => message.Role is "user" or "assistant").Select(message => new
                {
                    role = message.Role,
                    content = message.Content
                }),
                stream = false
            });
            response.EnsureSuccessStatusCode();
            using JsonDocument document = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync());
            // A null content string becomes an empty assistant message rather than an error.
            AddChat("assistant", document.RootElement.GetProperty("message").GetProperty("content")
                .GetString() ?? string.Empty);
            // Scrolls to the last item, which is the reply just added.
            ChatMessages.ScrollIntoView(_chatMessages[^1]);
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or JsonException)
        {
            AddChat("system", error.Message);
        }
        finally
        {
            ChatThinking.IsActive = false;
            ChatSendButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Looks up the resource "prefix_key", for example "Purpose_" followed by the model id. A
    /// missing or blank resource falls back to the given fallback, or to the key itself when there
    /// is none, so an unlocalized category shows its raw text.
    /// </summary>
    string LocalizedModelText(string prefix, string key, string? fallback = null)
    {
        var localized = _resources.GetString($"{prefix}_{key}");
        return string.IsNullOrWhiteSpace(localized) ? fallback ?? key : localized;
    }

    /// <summary>
    /// Rebuilds _models keyed by preset id without regard to case; when two presets share an id,
    /// the later one wins.
    /// </summary>
    async Task LoadModelsAsync()
    {
        try
        {
            var manifest = await ModelCatalogService.LoadAsync(Path.Combine(AppContext.BaseDirectory, "models.manifest.json"));
            _models.Clear();
            foreach (var model in manifest.Presets)
            {
                _models[model.Id] = model;
            }
            ModelsList.ItemsSource = manifest.Presets.Select(model =>
                new ModelCard(
                    model.Id,
                    model.Name,
                    LocalizedModelText("Category", model.Category),
                    model.Runtime,
                    LocalizedModelText("Purpose", model.Id, model.Purpose),
                    $"VRAM {model.VramGB:0.#} GB · RAM {model.RamGB:0.#} GB · {model.DiskGB:0.#} GB")).ToArray();
            // Builds the startup choices only after the catalog has loaded.
            await LoadStartupSetAsync(manifest.Presets);
        }
        catch (Exception error) when (error is IOException or InvalidDataException)
        {
            ModelsError.Message = error.Message;
            ModelsError.IsOpen = true;
        }
    }
    
    /// <summary>
    /// Offers only presets whose Runtime is "ollama" (any case) and that have a record in the
    /// installed-model store, with one store lookup per such preset.
    /// </summary>
    async Task LoadStartupSetAsync(IReadOnlyList<ModelDefinition> models)
    {
        _loadingStartupSet = true;
        try
        {
            var store = new SqliteInstalledModelStore(_databasePath);
            var installed = new List<StartupModelOption>();
            foreach (var model in models.Where(model => string.Equals(model.Runtime, "ollama", StringComparison.OrdinalIgnoreCase)))
            {
                if (await store.GetAsync(model.Id) is not null)
                {
                    installed.Add(new StartupModelOption(model.Id, model.Name));
                }
            }

            StartupTextModel.ItemsSource = installed;
            var saved = await _configuration.GetAsync("startup.text.modelId");
            // Restores the saved id if it is still among the options, or else takes the first
            // option, or null when there are no options.
            StartupTextModel.SelectedValue = installed.Any(item => string.Equals(item.Id, saved, StringComparison.OrdinalIgnoreCase))
                ? saved
                : installed.FirstOrDefault()?.Id;
            StartSelectedAiButton.IsEnabled = installed.Count > 0;
        }
        finally
        {
            // The finally block resets the flag even if the store or the configuration throws.
            _loadingStartupSet = false;
        }
    }
    
    /// <summary>
    /// Saves only changes the user makes, with a string value; changes made during a reload are
    /// skipped.
    /// </summary>
    async void OnStartupTextModelChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_loadingStartupSet && StartupTextModel.SelectedValue is string modelId)
        {
            await _configuration.SetAsync("startup.text.modelId", modelId);
        }
    }
    
    async void OnStartSelectedAi(object sender, RoutedEventArgs e)
    {
        // Does nothing if a startup model is already held, nothing is selected, the id is unknown,
        // or the preset has no OllamaModel.
        if (_startupRuntimeAcquired || StartupTextModel.SelectedValue is not string modelId ||
            !_models.TryGetValue(modelId, out var model) || string.IsNullOrWhiteSpace(model.OllamaModel))
        {
            return;
        }
        SetStartupControlsBusy(true);
        StartupSetNotice.IsOpen = false;
        // Shows whether this call made the acquisition, so the catch releases only what this call
        // took.
        var acquired = false;
        try
        {
            // Passes null when storage.root is unset.
            var result = await OllamaBootstrapper.EnsureAvailableAsync(CancellationToken.None, await _configuration.GetAsync("storage.root"));
            if (!result.Available || result.ExecutablePath is null)
            {
                throw new InvalidOperationException(result.Details);
            }
            
            // After this call _runtimeManager and _ollamaProvider are both set, so the
            // null-forgiving uses below hold.
            await EnsureRuntimeManagerAsync(result.ExecutablePath);
            await _runtimeManager!.AcquireAsync("ollama", "startup:text");
            _startupRuntimeAcquired = true;
            acquired = true;
            var installedModels = await _ollamaProvider!.ListModelsAsync(CancellationToken.None);
            // The runtime is started first so its model list can be read; if the chosen model is
            // not installed there, the runtime is released and the failure is reported.
            if (!installedModels.Contains(model.OllamaModel, StringComparer.OrdinalIgnoreCase))
            {
                // Releasing and clearing the flag before the throw stops the catch from releasing
                // a second time.
                await _runtimeManager.ReleaseAsync("ollama", "startup:text");
                _startupRuntimeAcquired = false;
                throw new InvalidOperationException(_resources.GetString("StartupModelMissingMessage"));
            }
            StartupSetNotice.Severity = InfoBarSeverity.Success;
            StartupSetNotice.Message = string.Format(CultureInfo.CurrentCulture, _resources.GetString("StartupStartedMessage"), model.Name);
            StartupSetNotice.IsOpen = true;
            StopSelectedAiButton.IsEnabled = true;
            await RefreshStatusAsync();
        }
        catch (Exception error) when (error is IOException or InvalidOperationException or HttpRequestException or OperationCanceledException
                                      or TimeoutException or JsonException)
        {
            if (acquired && _startupRuntimeAcquired)
            {
                await _runtimeManager!.ReleaseAsync("ollama", "startup:text");
                _startupRuntimeAcquired = false;
            }
            
            StartupSetNotice.Severity = InfoBarSeverity.Error;
            StartupSetNotice.Message = string.Format(CultureInfo.CurrentCulture, _resources.GetString("StartupFailedMessage"), error.Message);
            StartupSetNotice.IsOpen = true;
        }
        finally
        {
            // Derives the button states from the flag again, undoing SetStartupControlsBusy(true)
            // after both success and failure.
            StartupTextModel.IsEnabled = true;
            StartSelectedAiButton.IsEnabled = StartupTextModel.Items.Count > 0 && !_startupRuntimeAcquired;
            StopSelectedAiButton.IsEnabled = _startupRuntimeAcquired;
        }
    }
    
    /// <summary>
    /// Shows the stopped notice even when nothing was held, since StopStartupRuntimeAsync returns
    /// at once in that case.
    /// </summary>
    async void OnStopSelectedAi(object sender, RoutedEventArgs e)
    {
        SetStartupControlsBusy(true);
        try
        {
            await StopStartupRuntimeAsync();
            StartupSetNotice.Severity = InfoBarSeverity.Informational;
            StartupSetNotice.Message = _resources.GetString("StartupStoppedMessage");
            StartupSetNotice.IsOpen = true;
            await RefreshStatusAsync();
        }
        catch (Exception error) when (error is InvalidOperationException or TimeoutException)
        {
            StartupSetNotice.Severity = InfoBarSeverity.Error;
            StartupSetNotice.Message = string.Format(CultureInfo.CurrentCulture, _resources.GetString("StartupFailedMessage"), error.Message);
            StartupSetNotice.IsOpen = true;
        }
        finally
        {
            StartupTextModel.IsEnabled = true;
            StartSelectedAiButton.IsEnabled = StartupTextModel.Items.Count > 0 && !_startupRuntimeAcquired;
            StopSelectedAiButton.IsEnabled = _startupRuntimeAcquired;
        }
    }
    
    /// <summary>
    /// Builds the manager only once; later calls return early and ignore their executable. Model
    /// data goes under storage.root, or the app data folder, then "models/ollama", and the provider
    /// uses port 19435, the same port the chat and status probe use.
    /// </summary>
    async Task EnsureRuntimeManagerAsync(string executable)
    {
        if (_runtimeManager is not null)
        {
            return;
        }
        _runtimeProcesses = new ProcessManager();
        string? directory = Path.GetDirectoryName(executable);
        string? runtimeDataPath = await _configuration.GetAsync("storage.root");
        _ollamaProvider = new OllamaRuntimeProvider(Http, _runtimeProcesses, executable, directory, Path.Combine(runtimeDataPath ?? _storagePath, "models", "ollama"), 19435);
        _runtimeManager = new RuntimeManager([_ollamaProvider], new SqliteRuntimeStateStore(_databasePath));
    }
    
    /// <summary>
    /// Busy disables all three controls; not busy enables Start when there is a choice and Stop
    /// only while a runtime is held.
    /// </summary>
    void SetStartupControlsBusy(bool busy)
    {
        StartSelectedAiButton.IsEnabled = !busy && StartupTextModel.Items.Count > 0;
        StopSelectedAiButton.IsEnabled = !busy && _startupRuntimeAcquired;
        StartupTextModel.IsEnabled = !busy;
    }
    
    /// <summary>
    /// The flag is cleared only after the release succeeds, so if ReleaseAsync throws, Stop stays
    /// available for another try.
    /// </summary>
    async Task StopStartupRuntimeAsync()
    {
        if (!_startupRuntimeAcquired || _runtimeManager is null)
        {
            return;
        }
        await _runtimeManager.ReleaseAsync("ollama", "startup:text");
        _startupRuntimeAcquired = false;
    }

    /// <summary>
    /// Release failures of the listed types are swallowed so Dispose still runs when the window
    /// closes.
    /// </summary>
    async void OnClosed(object sender, WindowEventArgs args)
    {
        try
        {
            await StopStartupRuntimeAsync();
        }
        catch (Exception error) when (error is InvalidOperationException or TimeoutException)
        {
        }
        finally
        {
            Dispose();
        }
    }

    /// <summary>
    /// Safe to call twice because of _disposed. A running install is cancelled before its token
    /// source is disposed. The static clients and ApiProcesses are left alone.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        Closed -= OnClosed;
        _modelInstallCancellation?.Cancel();
        _modelInstallCancellation?.Dispose();
        _runtimeManager?.Dispose();
        _runtimeProcesses?.Dispose();
    }

    async void OnInstallModel(object sender, RoutedEventArgs e)
    {
        // Runs only for a Button whose string Tag is a known model id, and returns while another
        // install is still running.
        if (sender is not Button { Tag: string modelId } || !_models.TryGetValue(modelId, out var model))
        {
            return;
        }
        if (_modelInstallCancellation is not null)
        {
            return;
        }
        // Runtimes that start with "future-" get a warning and no install.
        if (model.Runtime.StartsWith("future-", StringComparison.OrdinalIgnoreCase))
        {
            ModelsNotice.Severity = InfoBarSeverity.Warning;
            ModelsNotice.Message = string.Format(CultureInfo.CurrentCulture, _resources.GetString("ModelRuntimeUnavailable"), model.Name);
            ModelsNotice.IsOpen = true;
            return;
        }

        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = string.Format(CultureInfo.CurrentCulture, _resources.GetString("InstallModelTitle"), model.Name),
            Content = string.Format(CultureInfo.CurrentCulture, _resources.GetString("InstallModelMessage"), model.DiskGB),
            PrimaryButtonText = _resources.GetString("InstallButtonText"),
            CloseButtonText = _resources.GetString("CloseButton"),
            DefaultButton = ContentDialogButton.Close,
        };
        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary)
        {
            return;
        }

        // The using disposes this source when the handler ends, and the field is reset to null in
        // finally so a new install can start.
        using var cancellation = new CancellationTokenSource();
        _modelInstallCancellation = cancellation;
        ModelsList.IsEnabled = false;
        ((Button)sender).IsEnabled = false;
        ModelInstallStatus.Visibility = Visibility.Visible;
        // The ollama branch passes no progress, so the bar stays indeterminate; the other branch
        // switches it to determinate.
        ModelInstallProgress.IsIndeterminate = true;
        ModelInstallProgress.Value = 0;
        CancelModelInstallButton.IsEnabled = true;
        ModelInstallStatusText.Text = string.Format(CultureInfo.CurrentCulture, _resources.GetString("InstallPreparingMessage"), model.Name);
        ModelsNotice.Severity = InfoBarSeverity.Informational;
        ModelsNotice.Message = ModelInstallStatusText.Text;
        ModelsNotice.IsOpen = true;
        try
        {
            // Uses storage.root, or the app data folder plus "models", and creates it first.
            var path = await _configuration.GetAsync("storage.root") ?? Path.Combine(_storagePath, "models");
            Directory.CreateDirectory(path);
            if (string.Equals(model.Runtime, "ollama", StringComparison.OrdinalIgnoreCase))
            {
                var runtime = await OllamaBootstrapper.EnsureAvailableAsync(cancellation.Token, path);
                if (!runtime.Available || runtime.ExecutablePath is null)
                {
                    throw new InvalidOperationException(runtime.Details);
                }
                await EnsureRuntimeManagerAsync(runtime.ExecutablePath);
                // The runtime is held under owner "install" only for the install; the inner
                // finally releases it with CancellationToken.None so a cancelled or failed install
                // still releases.
                await _runtimeManager!.AcquireAsync("ollama", "install", cancellation.Token);
                try
                {
                    await CreateInstaller(runtime.ExecutablePath).InstallAsync(model, new ModelInstallationConsent(model.Id, true), path, null, cancellation.Token);
                }
                finally
                {
                    await _runtimeManager!.ReleaseAsync("ollama", "install", CancellationToken.None);
                }
            }
            else
            {
                ModelInstallProgress.IsIndeterminate = false;
                // Progress<double> captures the UI context here, so the callbacks can update the
                // bar and text directly.
                Progress<double> progress = new(value =>
                {
                    ModelInstallProgress.Value = value;
                    ModelInstallStatusText.Text = string.Format(
                        CultureInfo.CurrentCulture,
                        _resources.GetString("InstallProgressMessage"),
                        model.Name,
                        value);
                });
                var installer = new ModelInstallationService(
                    new DownloadManager(Http, new SqliteJobStore(_databasePath), new VerifiedFilePromoter()),
                    new CommandRunner(),
                    new SqliteInstalledModelStore(_databasePath),
                    string.Empty,
                    path);
                await installer.InstallAsync(model, new ModelInstallationConsent(model.Id, true), path, progress, cancellation.Token);
            }
            // Reloads the startup choices so the new model can be picked right away.
            await LoadStartupSetAsync(_models.Values.ToArray());
            ModelsNotice.Severity = InfoBarSeverity.Success;
            ModelsNotice.Message = string.Format(CultureInfo.CurrentCulture, _resources.GetString("InstallVerifiedMessage"), model.Name);
        }
        catch (OperationCanceledException)
        {
            ModelsNotice.Severity = InfoBarSeverity.Warning;
            ModelsNotice.Message = string.Format(CultureInfo.CurrentCulture, _resources.GetString("InstallCancelledMessage"), model.Name);
        }
        catch (Exception error) when (error is IOException or InvalidDataException or InvalidOperationException or HttpRequestException or UnauthorizedAccessException or TimeoutException)
        {
            ModelsNotice.Severity = InfoBarSeverity.Error;
            ModelsNotice.Message = string.Format(CultureInfo.CurrentCulture, _resources.GetString("InstallFailedMessage"), model.Name, error.Message);
        }
        finally
        {
            // Opens the notice for success, cancellation and failure alike, and restores the list
            // and button.
            ModelsNotice.IsOpen = true;
            ModelInstallStatus.Visibility = Visibility.Collapsed;
            ModelsList.IsEnabled = true;
            ((Button)sender).IsEnabled = true;
            _modelInstallCancellation = null;
        }
    }

    /// <summary>
    /// Does nothing when no install is running; the install sees the cancelled token and ends in
    /// the warning branch.
    /// </summary>
    void OnCancelModelInstall(object sender, RoutedEventArgs e)
    {
        CancelModelInstallButton.IsEnabled = false;
        _modelInstallCancellation?.Cancel();
    }

    ModelInstallationService CreateInstaller(string ollamaExecutable)
    {
        return new ModelInstallationService(
            new DownloadManager(Http, new SqliteJobStore(_databasePath), new VerifiedFilePromoter()),
            new CommandRunner(),
            new SqliteInstalledModelStore(_databasePath),
            ollamaExecutable,
            Path.GetDirectoryName(ollamaExecutable)!,
            "127.0.0.1:19435");
    }

    /// <summary>
    /// Reads telemetry for the storage path. CPU is shown as a whole percent; RAM uses one decimal,
    /// for example "12.3 / 31.9 GB". Each GPU gets its own line, and "N/A" is shown when there is
    /// none.
    /// </summary>
    async Task RefreshMonitoringAsync()
    {
        try
        {
            Directory.CreateDirectory(_storagePath);
            var telemetry = await _hardware.CaptureAsync(_storagePath);
            CpuValue.Text = $"{telemetry.CpuUtilizationPercent:0}%";
            RamValue.Text = $"{telemetry.UsedRamGB:0.0} / {telemetry.TotalRamGB:0.0} GB";
            StorageValue.Text = $"{telemetry.AvailableStorageGB:0.0} GB";
            GpuValue.Text = telemetry.Gpus.Count == 0 ? "N/A" :
                string.Join(Environment.NewLine, telemetry.Gpus.Select(gpu =>
                    $"{gpu.Name} · {gpu.UtilizationPercent:0}% · {gpu.UsedVramGB:0.0}/{gpu.TotalVramGB:0.0} GB · {gpu.TemperatureCelsius:0}°C"));
            MonitoringError.IsOpen = false;
        }
        catch (Exception error) when (error is ManagementException or IOException or UnauthorizedAccessException)
        {
            MonitoringError.Message = error.Message;
            MonitoringError.IsOpen = true;
        }
    }

    async Task RefreshStatusAsync()
    {
        // The three probes run one after another with a three-second timeout each, so with all of
        // them down a refresh can take about nine seconds.
        var ollama = await IsHealthyAsync("http://127.0.0.1:19435/api/tags");
        var comfy = await IsHealthyAsync(DefaultEndpoints.ComfyUi.HttpUri("/system_stats").AbsoluteUri);
        var api = await IsHealthyAsync(DefaultEndpoints.LauncherApi.HttpUri("/health").AbsoluteUri);
        OllamaStatus.Text = StatusText(ollama);
        ComfyStatus.Text = StatusText(comfy);
        ApiStatus.Text = StatusText(api);
        ServerApiStatus.Text = StatusText(api);
        // For example, ollama up and the other two down gives "1/3" and a global "ON".
        var serverCount = new[] { ollama, comfy, api }.Count(online => online);
        GlobalAiStatus.Text = serverCount > 0 ? "ON" : "OFF";
        RunningServicesStatus.Text = $"{serverCount}/3";
        await RefreshQuickHardwareAsync();
        RemoteQuickStatus.Text = "OFF";
        // The flag surrounds the write so OnLocalApiToggled does not react to it.
        _updatingServerToggle = true;
        LocalApiToggle.IsOn = api;
        _updatingServerToggle = false;
        ConnectionInfo.Severity = ollama || comfy || api ? InfoBarSeverity.Success : InfoBarSeverity.Informational;
    }

    /// <summary>
    /// Any status outside the success range, a connection failure or a timeout (a
    /// TaskCanceledException) counts as not healthy; other exceptions pass through.
    /// </summary>
    static async Task<bool> IsHealthyAsync(string url)
    {
        try
        {
            using var response = await Http.GetAsync(url);
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (TaskCanceledException)
        {
            return false;
        }
    }

    async Task RefreshQuickHardwareAsync()
    {
        try
        {
            Directory.CreateDirectory(_storagePath);
            var telemetry = await _hardware.CaptureAsync(_storagePath);
            // The quick status shows only the first GPU.
            var gpu = telemetry.Gpus.Count > 0 ? telemetry.Gpus[0] : null;
            GpuQuickStatus.Text = gpu is null ? "N/A" : $"{gpu.UtilizationPercent:0}% · {gpu.UsedVramGB:0.0}/{gpu.TotalVramGB:0.0} GB";
        }
        catch (Exception error) when (error is ManagementException or IOException or UnauthorizedAccessException)
        {
            GpuQuickStatus.Text = "N/A";
        }
    }

    static string StatusText(bool online) => online ? "ONLINE" : "OFFLINE";

    /// <summary>
    /// Maps "user" and "assistant" to their resource keys and any other role to ChatRoleSystem. The
    /// raw role is kept next to the localized label.
    /// </summary>
    void AddChat(string role, string content) =>
        _chatMessages.Add(new ChatMessage(role, _resources.GetString(role switch
        {
            "user" => "ChatRoleUser",
            "assistant" => "ChatRoleAssistant",
            _ => "ChatRoleSystem"
        }), content));

    sealed record ModelCard(string Id, string Name, string Category, string Runtime, string Purpose, string Requirements);
    sealed record StartupModelOption(string Id, string Name);
    /// <summary>
    /// Role holds fixed strings, so OnChatSend's history filter works whatever DisplayRole says in
    /// the current language.
    /// </summary>
    sealed record ChatMessage(string Role, string DisplayRole, string Content);
}
