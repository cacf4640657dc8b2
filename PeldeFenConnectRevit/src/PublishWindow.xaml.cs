/*
 * Lets the user pick a project, a target model (a new one or a new version of an existing one), an
 * export view, an IFC configuration and a phase, then runs the publish pipeline in the same
 * window. The pipeline asks the server to pre-check a fingerprint and the coordinates, exports on
 * the UI thread, packs the result on a background task, uploads it in a resumable way, completes
 * it and then follows server processing. Shared fields track the phase of the run: _busy,
 * _processing, _closed, _active, _cts, _upload and _temp. SetPrimary and SetSecondary rebind one
 * pair of buttons to whatever action comes next. A second client reports run steps through
 * PublishRunSignal, which StartRun creates and EndRun finishes once. Closing cancels the token,
 * waits for the active task, cancels any open upload and disposes the temporary folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using PeldeFen.Connect.Core;

namespace PeldeFen.Connect.Revit;

/// <summary>
/// Het PeldeFen-venster om een model te kiezen en te verzenden, met de voortgang op dezelfde plaats.
/// </summary>
public partial class PublishWindow : Window
{
    private readonly IPublishModel _model;
    private readonly ConnectSettings _settings;
    private readonly string _modelName;
    /// <summary>
    /// Computed once in the constructor from clashing level names and shown alongside the other
    /// warnings.
    /// </summary>
    private readonly string _levelWarning;
    /// <summary>
    /// The view chosen by ExportChoices.PickDefault, together with the reason it was preselected;
    /// UpdateViewNote uses that reason only while this option stays selected.
    /// </summary>
    private DefaultView? _defaultView;
    /// <summary>
    /// Recomputed on every view selection, by comparing the current element count with the last
    /// published one.
    /// </summary>
    private string? _dropWarning;
    /// <summary>
    /// Stays false until FillChoices has filled every choice box, so selection events raised while
    /// the boxes are being filled don't build notes from partial state.
    /// </summary>
    private bool _choicesReady;

    /// <summary>
    /// Used for every API call and by the uploader. LoadAsync disposes it and creates a new one on
    /// each connect.
    /// </summary>
    private PeldeFenClient? _client;
    // Eigen verbinding voor het publicatiesignaal, los van die voor het uploaden.
    private PeldeFenClient? _signalClient;
    /// <summary>
    /// Null when no run signal is active. EndRun clears it before finishing, so each run reports
    /// its outcome once.
    /// </summary>
    private PublishRunSignal? _run;
    /// <summary>
    /// Target model for the run signal: the chosen model id for a new version, or null for a new
    /// model.
    /// </summary>
    private string? _runModelId;
    private string? _runModelName;
    /// <summary>
    /// Set only after the upload has started successfully. RememberPublished stores it after
    /// completion and then resets it to zero.
    /// </summary>
    private int _publishedElements;
    private string? _publishedView;
    /// <summary>
    /// Assigned once the pre-check lets the export go ahead. StartRun, the uploader and the viewer
    /// link all read it.
    /// </summary>
    private string? _projectId;
    /// <summary>
    /// True while export, packing or upload runs. OnClosing asks for confirmation only while it is
    /// set.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set by OnClosing. PublishAsync checks it after the pre-check returns, so the run stops if
    /// the window closed meanwhile.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Starts at the uploader default and is replaced by the limit the server reports in LoadAsync.
    /// </summary>
    private long _maxUploadBytes = Uploader.DefaultMaxFileBytes;

    /// <summary>
    /// Covers packing, uploading and the wait for processing. The pre-check and the export are not
    /// tied to it.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Uploader? _uploader;
    private UploadState? _upload;
    private TempFolder? _temp;

    // De achtergrondtaak die nog loopt; bij annuleren en sluiten wordt erop gewacht.
    private Task? _active;
    /// <summary>
    /// True only while following server processing after the upload completed. A cancellation in
    /// that phase means "stop watching", not a failure.
    /// </summary>
    private bool _processing;
    /// <summary>
    /// The project whose model list has loaded. Publishing is allowed only while this equals the
    /// selected project.
    /// </summary>
    private ProjectInfo? _modelsFor;
    /// <summary>
    /// When set, UpdateFormPrimary turns the primary button into a retry for the model list instead
    /// of publish.
    /// </summary>
    private bool _modelsFailed;
    /// <summary>
    /// Actions behind the primary and secondary buttons, replaced by SetPrimary and SetSecondary
    /// for each state.
    /// </summary>
    private Action? _primaryAction;
    private Action? _secondaryAction;

    /// <summary>
    /// Vangt elke mislukking van het achtergrondwerk op en toont die in dit venster.
    /// </summary>
    private async Task FailUnexpectedAsync(string step, Exception ex, string failText,
        Action failAction)
    {
        try
        {
            // Cancels the running token first, so packing, uploading or processing polling stops
            // before the failure is shown.
            _cts?.Cancel();
            _busy = false;
            _processing = false;
            // Reports the run as failed and clears the signal, so a later EndRun in the same run
            // does nothing.
            EndRun("fout");
            CloseButton.IsEnabled = true;
            ShowFailed(FriendlyError.Message(ex), failText, failAction, ex, step);
            // Awaited after the failure text is shown. It waits for the active background task and
            // then cancels any open upload.
            await CancelUploadQuietly();
        }
        catch (Exception fail)
        {
            // Het afhandelen zelf mislukte; het logboek houdt vast waarom.
            ConnectLog.Error(step + " (afhandelen)", fail);
        }
    }

    /// <summary>
    /// De laatste vangst voor mislukkingen op de gebruikersdraad. Het venster blijft open.
    /// </summary>
    private void OnDispatcherUnhandledException(object sender,
        System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking the exception handled keeps WPF from ending the process; the failure is shown in
        // this window instead.
        e.Handled = true;
        // Fire-and-forget: FailUnexpectedAsync catches its own errors, and the user can go back to
        // the form.
        _ = FailUnexpectedAsync("venster", e.Exception, Tx.T("common.back"), BackToForm);
    }

    public PublishWindow(IPublishModel model, ConnectSettings settings)
    {
        InitializeComponent();
        Logo.Source = Icons.Publish(40);
        _model = model;
        _settings = settings;
        _modelName = model.ModelName;
        NameBox.Text = _modelName;
        // Level clashes depend only on the model, so the warning is computed once here and not per
        // selection.
        _levelWarning = LevelNames.Warning(LevelNames.Clashes(model.Levels));
        ApplyTexts();
        SubTitle.Text = Tx.F("publish.subtitle", _modelName);
        // Filled before the window loads. The choices come from the local model and need no
        // server.
        FillChoices();
        // Keeps the window inside the work area, minus 40 pixels, but never below 400. For
        // example, a work area of 1040 gives a maximum height of 1000.
        MaxHeight = Math.Max(400, SystemParameters.WorkArea.Height - 40);

        PreviewKeyDown += (s, e) =>
        {
            // Close goes through OnClosing, so Escape also asks for confirmation while a run is
            // busy.
            if (e.Key == Key.Escape) Close();
        };
        // Connecting starts after the window is shown, so the connecting progress is visible while
        // the requests run.
        Loaded += (s, e) => Reload();
        // Removed again in OnClosed, so the dispatcher keeps no reference to a closed window.
        Dispatcher.UnhandledException += OnDispatcherUnhandledException;

        // Tijdelijke mappen van een vorig stuk werk opruimen.
        TempFolders.CleanupAll();
    }

    // -- Opmaak ------------------------------------------------------------

    private void ApplyTexts()
    {
        // Runs from the constructor and again after the language changes in the settings window.
        Title = Tx.T("publish.windowTitle");
        System.Windows.Automation.AutomationProperties.SetName(Logo, Tx.T("common.logoName"));
        Heading.Text = Tx.T("publish.heading");
        SettingsButton.Content = Tx.T("publish.settingsButton");
        // Default button labels are set only when empty, so a label already chosen for the current
        // state survives a re-run.
        if (PrimaryButton.Content == null) PrimaryButton.Content = Tx.T("publish.publish");
        if (CloseButton.Content == null) CloseButton.Content = Tx.T("common.cancel");

        ProjectLabel.Text = Tx.T("publish.project");
        ModelLabel.Text = Tx.T("publish.model");
        NewModelRadio.Content = Tx.T("publish.newModel");
        NewVersionRadio.Content = Tx.T("publish.newVersion");
        NameLabel.Text = Tx.T("publish.name");
        DisciplineLabel.Text = Tx.T("publish.discipline");

        ChoicesLabel.Text = Tx.T("publish.choices");
        ViewLabel.Text = Tx.T("publish.view");
        System.Windows.Automation.AutomationProperties.SetName(ViewBox, Tx.T("publish.viewName"));
        ConfigLabel.Text = Tx.T("publish.config");
        System.Windows.Automation.AutomationProperties.SetName(ConfigBox, Tx.T("publish.configName"));
        PhaseLabel.Text = Tx.T("publish.phase");
        System.Windows.Automation.AutomationProperties.SetName(PhaseBox, Tx.T("publish.phase"));

        CommentLabel.Text = Tx.T("publish.comment");
        CommentBox.ToolTip = Tx.T("publish.commentTip");
        OverrideLabel.Text = Tx.T("publish.overrideLabel");
        System.Windows.Automation.AutomationProperties.SetName(OverrideBox,
            Tx.T("publish.overrideName"));
        OverrideHint.Text = Tx.T("publish.overrideHint");
        OpenLogText.Text = Tx.T("publish.openLog");

        // Appends the remembered duration of the previous export, if there is one.
        ExportNote.Text = Tx.T("publish.exportNote") + PreviousExportSuffix();

        FillDisciplines();
        // Re-renders the items of every filled box, so their displayed text is produced again in
        // the current language.
        foreach (var box in new[] { ProjectBox, ModelBox, ViewBox, ConfigBox, PhaseBox })
            if (box.ItemsSource != null) box.Items.Refresh();
    }

    /// <summary>
    /// De disciplinelijst, vertaald weergegeven; de ingevulde keuze blijft staan.
    /// </summary>
    private void FillDisciplines()
    {
        // Maps the typed or displayed text back to its canonical form before the list is replaced,
        // so the choice survives a language switch. A text with no display form becomes empty.
        var typed = Disciplines.ToCanonical(DisciplineBox.Text);
        DisciplineBox.ItemsSource = Disciplines.Canonical.Select(c => Disciplines.Display(c)).ToList();
        DisciplineBox.Text = Disciplines.Display(typed) ?? "";
    }

    /// <summary>
    /// Entry point for the UI's async work. Any exception from work goes to FailUnexpectedAsync,
    /// which swallows its own errors, so nothing escapes this async void method.
    /// </summary>
    private async void Run(string step, Func<Task> work, string failText, Action failAction)
    {
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            await FailUnexpectedAsync(step, ex, failText, failAction);
        }
    }

    /// <summary>
    /// Runs the work on the thread pool and records it in _active, so cancelling and closing can
    /// wait for it. Only the latest task is remembered.
    /// </summary>
    private Task RunInBackground(Func<Task> work)
    {
        var task = Task.Run(work);
        _active = task;
        return task;
    }

    private Task<T> RunInBackground<T>(Func<Task<T>> work)
    {
        var task = Task.Run(work);
        _active = task;
        return task;
    }

    private void Reload()
    {
        Run("verbinden", LoadAsync, Tx.T("common.retry"), Reload);
    }

    // -- Verbinden ---------------------------------------------------------

    private async Task LoadAsync()
    {
        ShowProgress(Tx.T("publish.connecting"), null);
        SetPrimary(null, null);
        HideMessage();

        try
        {
            // Both clients are rebuilt with the current server and key, so a settings change takes
            // effect on reconnect. The signal client is kept separate from the upload traffic.
            _client?.Dispose();
            _client = new PeldeFenClient(_settings.Server, _settings.GetApiKeyFor(_settings.Server));
            _signalClient?.Dispose();
            _signalClient = new PeldeFenClient(_settings.Server, _settings.GetApiKeyFor(_settings.Server));
            var options = new UploadOptions
            {
                OnNotice = m => Dispatcher.BeginInvoke(new Action(() => StepDetail.Text = m)),
            };
            _uploader = new Uploader(_client, options);

            // The account and the project list are requested in parallel. After WhenAll, reading
            // Result no longer blocks.
            var meTask = _client.GetMeAsync();
            var projectsTask = _client.GetProjectsAsync();
            await Task.WhenAll(meTask, projectsTask);
            var me = meTask.Result;
            // The server's upload limit goes both to the uploader's options and to this window's
            // own size check before the upload.
            _maxUploadBytes = options.MaxFileBytes = me.MaxUploadBytes;
            // A null project list is treated as empty.
            var all = projectsTask.Result ?? new List<ProjectInfo>();
            var possible = all.Where(p => p.CanPublish).ToList();

            SubTitle.Text = Tx.F("publish.subtitleSignedIn", _modelName, me.Name);

            if (possible.Count == 0)
            {
                // Tells "no projects at all" apart from "projects exist but none allow
                // publishing".
                ShowMessage(Tx.T(all.Count == 0 ? "publish.noProjects" : "publish.onlyViewer"), false);
                ProgressPanel.Visibility = Visibility.Collapsed;
                SetPrimary(Tx.T("common.retry"), Reload);
                return;
            }

            ProjectBox.ItemsSource = possible;
            // For example, 5 projects with 3 publishable gives 2 hidden, which selects the plural
            // text and shows the note; 0 hidden keeps it collapsed.
            var hidden = all.Count - possible.Count;
            ProjectNote.Text = hidden == 1
                ? Tx.T("publish.hiddenOne")
                : Tx.F("publish.hiddenMany", hidden);
            ProjectNote.Visibility = hidden > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Preselects the last project used when it is still publishable, otherwise the first
            // one. Setting SelectedItem raises SelectionChanged, which loads that project's
            // models.
            ProjectBox.SelectedItem = possible.FirstOrDefault(p => p.Id == _settings.LastProjectId)
                                      ?? possible[0];
            ShowForm();
        }
        catch (PeldeFenException ex)
        {
            // Only PeldeFenException is handled here; any other exception reaches Run and
            // FailUnexpectedAsync.
            ConnectLog.Error("verbinden", ex);
            ProgressPanel.Visibility = Visibility.Collapsed;
            ShowMessage(ex.Message, false, ex);
            SetPrimary(Tx.T("common.retry"), Reload);
        }
    }

    // -- Project en model --------------------------------------------------

    private void ProjectBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        ReloadModels();
    }

    private void ReloadModels()
    {
        // With nothing selected, no models are loaded and the publish button stays as it was.
        if (ProjectBox.SelectedItem is ProjectInfo project)
            Run("modellen laden", () => LoadModelsAsync(project), Tx.T("common.retry"), RetryModels);
    }

    private void RetryModels()
    {
        // Clears the error and shows the form before reloading, so UpdateFormPrimary sees a
        // visible form.
        HideMessage();
        ShowForm();
        ReloadModels();
    }

    /// <summary>
    /// Het antwoord geldt alleen als hetzelfde project nog gekozen is: de keuze kan al weer
    /// veranderd zijn voor het antwoord er is.
    /// </summary>
    private async Task LoadModelsAsync(ProjectInfo project)
    {
        // State is cleared before the request, so publish stays disabled while a project's models
        // are loading.
        _modelsFor = null;
        _modelsFailed = false;
        ModelBox.ItemsSource = null;
        NewVersionRadio.IsEnabled = false;
        UpdateFormPrimary();

        try
        {
            var full = await _client!.GetProjectAsync(project.Id);
            // The user may have picked another project while this request ran. A stale answer is
            // dropped without touching the boxes.
            if (!ReferenceEquals(ProjectBox.SelectedItem, project)) return;

            // A project with a null model list is treated as having none, which disables the
            // new-version option.
            var models = (full.Models ?? new List<ModelInfo>()).Select(m => new ModelChoice(m)).ToList();
            ModelBox.ItemsSource = models;
            NewVersionRadio.IsEnabled = models.Count > 0;

            // Een bestaand model met dezelfde naam krijgt standaard een nieuwe versie.
            var existing = models.FirstOrDefault(m => string.Equals(m.Model.Name?.Trim(), _modelName, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                ModelBox.SelectedItem = existing;
                NewVersionRadio.IsChecked = true;
            }
            else
            {
                // With no models, the selection is cleared with -1 and a new model is proposed.
                ModelBox.SelectedIndex = models.Count > 0 ? 0 : -1;
                NewModelRadio.IsChecked = true;
            }
            // Marked loaded only after success; this is what enables the publish button.
            _modelsFor = project;
            HideMessage();
        }
        catch (PeldeFenException ex)
        {
            // An error that arrives for a project no longer selected is neither shown nor logged.
            if (!ReferenceEquals(ProjectBox.SelectedItem, project)) return;
            ConnectLog.Error("modellen laden", ex);
            _modelsFailed = true;
            ShowMessage(ex.Message, false, ex);
        }
        finally
        {
            // Runs on every exit, including the stale return, so the button always reflects the
            // current _modelsFor and _modelsFailed.
            UpdateFormPrimary();
        }
    }

    // -- Keuzes: wat, hoe ingedeeld en in welke fase ------------------------

    private void FillChoices()
    {
        // Per-model remembered choices, which may be null; every use below goes through
        // null-conditional access.
        var prefs = _settings.PrefsFor(_model.ModelKey);

        ViewBox.ItemsSource = _model.Views;
        _defaultView = ExportChoices.PickDefault(_model.Views, prefs, _model.ActiveViewKey);
        ViewBox.SelectedItem = _defaultView.Option;

        ConfigBox.ItemsSource = _model.Configs;
        // The remembered configuration is used only when it is not the standard one and its name
        // matches case-insensitively; otherwise the first configuration is taken.
        ConfigBox.SelectedItem = _model.Configs.FirstOrDefault(c => !c.IsStandard && prefs?.ConfigName != null
                && string.Equals(c.Name, prefs.ConfigName, StringComparison.OrdinalIgnoreCase))
            ?? _model.Configs.FirstOrDefault();

        PhaseBox.ItemsSource = _model.Phases;
        // Same rule for the phase: a remembered non-default key is matched, otherwise the first
        // phase is taken.
        PhaseBox.SelectedItem = _model.Phases.FirstOrDefault(p => !p.IsDefault && p.Key == prefs?.PhaseKey)
                                ?? _model.Phases.FirstOrDefault();
        // Set only after all three boxes are filled, so the selection handlers above do nothing
        // during filling.
        _choicesReady = true;

        UpdateViewNote();
        UpdateConfigNote();
    }

    private void ViewBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_choicesReady) UpdateViewNote();
    }

    private void ConfigBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_choicesReady) UpdateConfigNote();
    }

    private void UpdateViewNote()
    {
        if (ViewBox.SelectedItem is not ExportViewOption view) return;
        var prefs = _settings.PrefsFor(_model.ModelKey);
        int count;
        try
        {
            // Counting can fail for a view. The failure text then becomes the note and the drop
            // warning is cleared, so it does not go stale.
            count = _model.CountElements(view);
        }
        catch (PeldeFenException ex)
        {
            ViewNote.Text = ex.Message;
            _dropWarning = null;
            UpdateWarnings();
            return;
        }

        var scope = Tx.T(view.IsWholeModel ? "publish.viewWhole" : "publish.viewOnly");
        // The preselection reason is appended only while the shown view is the exact option that
        // was preselected and a reason exists.
        var reason = _defaultView != null && ReferenceEquals(view, _defaultView.Option) && _defaultView.Reason != null
            ? " " + Tx.F("publish.preselected", _defaultView.Reason)
            : "";
        ViewNote.Text = ElementCheck.CountText(count, prefs?.LastElements) + ". " + scope + reason;
        // Compares this count with the last published count and view name to decide whether to
        // warn about a drop.
        _dropWarning = ElementCheck.DropWarning(count, prefs?.LastElements, prefs?.LastViewName);
        UpdateWarnings();
    }

    private string PreviousExportSuffix()
    {
        var remembered = ExportEstimate.PreviousText(_settings.PrefsFor(_model.ModelKey)?.LastExportSeconds);
        // Returns an empty string when nothing is remembered, so callers can append it without a
        // check.
        return remembered != null ? " " + remembered : "";
    }

    internal static string ConfigHint => Tx.T("publish.configHint");

    private void UpdateConfigNote()
    {
        var chosen = ConfigBox.SelectedItem as IfcConfigOption;
        var text = _model.DescribeConfig(chosen);
        // With at most one configuration available, a hint about using an own configuration is
        // added.
        if (_model.Configs.Count <= 1)
            text += " " + Tx.T("publish.configOwn") + " " + ConfigHint;
        ConfigNote.Text = text;
    }

    private void UpdateWarnings()
    {
        // Up to three warnings, with blank ones dropped. The panel is shown only when at least one
        // remains, and warnings are separated by a blank line.
        var warnings = new[] { _dropWarning, _levelWarning, ClientIdentity.AutodeskNotice }
            .Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        WarnText.Text = string.Join(Environment.NewLine + Environment.NewLine, warnings);
        WarnPanel.Visibility = warnings.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Mode_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        // The radio events can fire while the XAML is still loading, before these panels exist.
        if (NewModelPanel == null || ExistingPanel == null) return;
        var newVersion = NewVersionRadio.IsChecked == true;
        NewModelPanel.Visibility = newVersion ? Visibility.Collapsed : Visibility.Visible;
        ExistingPanel.Visibility = newVersion ? Visibility.Visible : Visibility.Collapsed;
    }

    // -- Publiceren --------------------------------------------------------

    private void Publish() => Publish(false, null);

    /// <summary>
    /// Publish failures return to the form, where the user can change choices and try again.
    /// </summary>
    private void Publish(bool publishAnyway, string? overrideReason) =>
        Run("publiceren", () => PublishAsync(publishAnyway, overrideReason), Tx.T("common.back"), BackToForm);

    /// <summary>
    /// Controleren, exporteren, inpakken en verzenden. De server beoordeelt eerst of er iets
    /// gewijzigd is en of de coördinaten kloppen; pas daarna wordt er geëxporteerd.
    /// </summary>
    private async Task PublishAsync(bool publishAnyway, string? overrideReason)
    {
        // Pas als de modellen van het gekozen project binnen zijn, kan er gepubliceerd worden.
        if (ProjectBox.SelectedItem is not ProjectInfo project || _modelsFor != project)
        {
            ShowMessage(Tx.T("publish.chooseProject"), false);
            return;
        }

        var meta = new PublishMeta { Comment = CommentBox.Text };

        // A new version sends only the chosen model's id; a new model sends a name and a canonical
        // discipline instead.
        if (NewVersionRadio.IsChecked == true)
        {
            if (ModelBox.SelectedItem is not ModelChoice chosenModel) { ShowMessage(Tx.T("publish.chooseModel"), false); return; }
            meta.ModelId = chosenModel.Model.Id;
        }
        else
        {
            meta.Name = NameBox.Text.Trim();
            meta.Discipline = Disciplines.ToCanonical(DisciplineBox.Text);
            // A name that is empty after trimming is refused before anything is counted or
            // exported.
            if (meta.Name.Length == 0) { ShowMessage(Tx.T("publish.nameRequired"), false); return; }
        }

        // Without a selection, the whole model, the standard configuration and no phase are used.
        var view = ViewBox.SelectedItem as ExportViewOption ?? ExportViewOption.WholeModel();
        var chosenConfig = ConfigBox.SelectedItem as IfcConfigOption ?? IfcConfigOption.Standard();
        var phase = PhaseBox.SelectedItem as PhaseOption;

        int elements;
        try
        {
            // Counted again at publish time, because the document may have changed since the note
            // was shown.
            elements = _model.CountElements(view);
        }
        catch (PeldeFenException ex)
        {
            ShowMessage(ex.Message, false);
            return;
        }

        var before = _settings.PrefsFor(_model.ModelKey);
        var dropWarning = ElementCheck.DropWarning(elements, before?.LastElements, before?.LastViewName);
        var checks = new[] { dropWarning, _levelWarning }
            .Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        // The drop or level warnings require a Yes in a dialog whose default is No. A
        // publishAnyway retry skips the dialog.
        if (checks.Count > 0 && !publishAnyway)
        {
            var answer = MessageBox.Show(this,
                string.Join(Environment.NewLine + Environment.NewLine, checks) + Environment.NewLine + Environment.NewLine +
                Tx.T("publish.publishAnywayQuestion"),
                Tx.T("publish.checkTitle"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (answer != MessageBoxResult.Yes) return;
            ConnectLog.Info("controle", "Gepubliceerd ondanks waarschuwing: " + string.Join(" | ", checks));
        }

        // Vingerafdruk van document en keuzes, zonder export.
        var documentState = _model.ReadDocumentState();
        // A default phase counts as no phase, so both give the same fingerprint.
        meta.Fingerprint = PublishFingerprint.Compute(documentState, view.Key, chosenConfig,
            phase == null || phase.IsDefault ? null : phase.Key);
        // An unknown document state counts as not modified.
        meta.DocumentModified = documentState?.IsModified ?? false;
        // De coördinaten gaan mee, zodat de server ze vóór de export kan controleren.
        meta.Coordinates = _model.ReadCoordinates();
        // Null on a normal publish; set only when the user retries a blocked coordinate check with
        // a reason.
        meta.CoordinateOverride = overrideReason;
        ConnectLog.Info("controle", "Document " + (documentState != null
            ? documentState.VersionGuid + ", opslag " + documentState.NumberOfSaves
              + (documentState.IsModified ? ", niet opgeslagen" : "")
            : "onbekend") + ", " + (meta.Coordinates?.ToString() ?? "coördinaten onbekend"));

        HideMessage();
        // From here the form is hidden and the only way out is the close button, until the
        // pre-check answers.
        FormPanel.Visibility = Visibility.Collapsed;
        SettingsButton.Visibility = Visibility.Collapsed;
        SetPrimary(null, null);
        SetSecondary(null, null);
        CloseButton.Content = Tx.T("common.cancel");
        ShowProgress(Tx.T("publish.checking"), null, "");

        PublishCheckResponse? verdict;
        try
        {
            // The client and project id are copied into locals for the thread-pool lambda. The
            // pre-check uses no cancellation token, so a close does not abort it; _closed is
            // checked after it returns.
            var client = _client!;
            var projectIdToCheck = project.Id;
            verdict = await RunInBackground(() => PublishGate.AskAsync(client, projectIdToCheck, meta, CancellationToken.None));
        }
        catch (PeldeFenException ex)
        {
            // A server error during the pre-check returns to the form without exporting anything.
            ShowFailed(ex.Message, Tx.T("common.back"), BackToForm, ex, "controle vooraf");
            return;
        }
        // The window was closed during the pre-check, so nothing further is shown or exported.
        if (_closed) return;

        // Unchanged means nothing changed since an earlier version, and Blocked means the
        // coordinates were refused. Any other result goes on to the export.
        switch (PublishGate.Decide(verdict, publishAnyway, overrideReason))
        {
            case PublishGateResult.Unchanged:
                ShowUnchanged(verdict!.Unchanged, project.Id);
                return;
            case PublishGateResult.Blocked:
                ShowBlocked(verdict!.Coordinates);
                return;
        }

        // A coordinate message that did not block is shown as a notice; an empty one hides an
        // earlier notice.
        ShowNotice(verdict?.Coordinates is { Blocked: false } ? verdict.Coordinates.Message : null);

        // The project and the choices are remembered before the export, so they are kept even if
        // the export fails.
        _projectId = project.Id;
        _settings.LastProjectId = project.Id;
        var sessionPrefs = _settings.RememberFor(_model.ModelKey);
        sessionPrefs.ViewKey = view.Key;
        sessionPrefs.ViewName = view.IsWholeModel ? null : view.Name;
        sessionPrefs.ConfigName = chosenConfig.IsStandard ? null : chosenConfig.Name;
        sessionPrefs.PhaseKey = phase == null || phase.IsDefault ? null : phase.Key;
        // Reset so that a run that fails before its upload starts records no element count.
        _publishedElements = 0;
        _publishedView = null;
        TrySaveSettings();
        _busy = true;
        _runModelId = meta.ModelId;
        // The run signal is named after the existing model for a new version, or after the new
        // name.
        _runModelName = meta.ModelId != null
            ? (ModelBox.SelectedItem as ModelChoice)?.Model.Name
            : meta.Name;
        // Started after _projectId is set, because StartRun copies the project id at this moment.
        StartRun(1);

        // The previous duration is read before the export overwrites it.
        var last = ExportEstimate.PreviousText(_settings.PrefsFor(_model.ModelKey)?.LastExportSeconds);
        ShowProgress(Tx.T("publish.step1"), null,
            ExportEstimate.HangNotice + (last != null ? " " + last : ""));
        // Tijdens de export kan het venster niet via de knop dicht.
        CloseButton.IsEnabled = false;
        // Eerst de voortgang tekenen; daarna houdt de export deze draad bezet.
        Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);

        var began = DateTime.UtcNow;
        // A separate progress window, owned through this window's handle, is shown during the
        // export with the expected duration from the learned rate.
        var progressWindow = ExportProgress.Show(_modelName, elements,
            ExportEstimate.Expected(elements, _settings.ExportSecondsPer1000), last,
            new System.Windows.Interop.WindowInteropHelper(this).Handle);
        IfcExportResult exported;
        try
        {
            // Deletes any temporary folder left by an earlier attempt before creating a new one.
            DeleteTemp();
            _temp = TempFolders.Create();
            // The export runs synchronously on the UI thread.
            exported = _model.Export(_temp.Path, view, chosenConfig, phase);
            var took = DateTime.UtcNow - began;
            // Updates the learned seconds-per-1000-elements rate from this element count and
            // duration.
            _settings.ExportSecondsPer1000 = ExportEstimate.Learn(
                _settings.ExportSecondsPer1000, elements, took.TotalSeconds);
            // Stored rounded to whole seconds, for the "previous export" text.
            _settings.RememberFor(_model.ModelKey).LastExportSeconds = Math.Round(took.TotalSeconds);
            TrySaveSettings();
            ConnectLog.Info("exporteren", $"{exported.Schema}, {new FileInfo(exported.FilePath).Length} bytes, {elements} elementen, {Math.Round(took.TotalSeconds)} s ({ExportEstimate.Duration(took)})"
                + (exported.ViewName != null ? $", view \"{exported.ViewName}\"" : ", hele model")
                + $", instellingen \"{exported.ConfigName}\"" + (exported.OnlyTriangulation ? " (alleen driehoeken)" : "")
                + (phase != null && !phase.IsDefault ? $", fase \"{phase.Name}\"" : ""));
        }
        catch (Exception ex)
        {
            // Any export exception ends the run. The progress window and the temporary folder are
            // removed before returning to the form.
            progressWindow?.Dispose();
            progressWindow = null;
            _busy = false;
            EndRun("fout");
            CloseButton.IsEnabled = true;
            DeleteTemp();
            ShowFailed(FriendlyError.Message(ex), Tx.T("common.back"), BackToForm, ex, "exporteren");
            return;
        }
        progressWindow?.Dispose();
        CloseButton.IsEnabled = true;

        // A new token starts after the export, so only packing, uploading and processing can be
        // cancelled.
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        string ifcPath = exported.FilePath;
        var ifcSize = new FileInfo(ifcPath).Length;

        string? zip = null;
        _run?.Step(2);
        ShowProgress(Tx.T("publish.step2"), 0, Tx.F("publish.packing", WindowHelper.Size(ifcSize)));

        try
        {
            // Progress is a percentage of the IFC size. For example, 50 of 200 MB packed gives 25.
            // A size of zero keeps the bar at 0.
            var packProgress = new Progress<long>(done =>
                Bar.Value = ifcSize <= 0 ? 0 : 100.0 * done / ifcSize);
            // Pack is synchronous, so it is wrapped in a task and run on the thread pool, where
            // _active tracks it.
            zip = await RunInBackground(() =>
                Task.FromResult(IfcZip.Pack(ifcPath, packProgress, ct)));
        }
        catch (OperationCanceledException)
        {
            Cancelled();
            return;
        }
        catch (Exception ex)
        {
            // A packing failure is not fatal: zip stays null and the plain IFC file is sent
            // instead.
            ConnectLog.Error("inpakken", ex, "Het gewone IFC-bestand wordt verstuurd.");
            zip = null;
        }

        try
        {
            // The file actually sent is the zip when packing worked, otherwise the IFC file.
            var uploadable = zip ?? ifcPath;
            var shipped = new FileInfo(uploadable).Length;
            SizeInfo.Text = zip != null
                ? Tx.F("publish.sizePacked", WindowHelper.Size(ifcSize), WindowHelper.Size(shipped), IfcZip.Saving(ifcSize, shipped))
                : Tx.F("publish.sizeNotPacked", WindowHelper.Size(ifcSize));
            SizeInfo.Visibility = Visibility.Visible;
            if (zip != null)
                ConnectLog.Info("inpakken", $"{ifcSize} → {shipped} bytes ({IfcZip.Saving(ifcSize, shipped)})");

            // The shipped size is checked against the server limit before any upload is started.
            Uploader.CheckSize(shipped, _maxUploadBytes);

            _run?.Step(3);
            ShowProgress(Tx.T("publish.step3"), 0, $"{exported.Schema}, {WindowHelper.Size(shipped)}");
            var uploader = _uploader!;
            var projectId = _projectId!;
            var zipToSend = zip;
            // With a zip, the uploader gets both paths and may fall back to the IFC file. Its
            // returned FilePath tells which one it chose.
            _upload = await RunInBackground(() => zipToSend != null
                ? uploader.StartPreferZipAsync(projectId, zipToSend, ifcPath, meta, ct)
                : uploader.StartAsync(projectId, ifcPath, meta, ct));
            var upload = _upload;
            // Gaat het gewone IFC-bestand mee, dan is het zip-bestand overbodig, en andersom.
            var shippedIsIfc = string.Equals(upload.FilePath, Path.GetFullPath(ifcPath), StringComparison.OrdinalIgnoreCase);
            if (shippedIsIfc && zip != null)
                SizeInfo.Text = Tx.F("publish.sizeNoIfczip", WindowHelper.Size(ifcSize));
            // Deletes the file that is not being sent. When zip is null and the IFC file is
            // shipped, the null path is skipped.
            TryDeleteFile(shippedIsIfc ? zip : ifcPath);
            // Recorded only once the upload has started, so RememberPublished stores them after
            // completion.
            _publishedElements = elements;
            _publishedView = view.IsWholeModel ? ExportViewOption.WholeModelKey : view.Name;
        }
        catch (OperationCanceledException)
        {
            Cancelled();
            return;
        }
        catch (PeldeFenException ex)
        {
            // A server refusal when starting the upload ends the run, removes the temporary files
            // and returns to the form.
            _busy = false;
            EndRun("fout");
            DeleteTemp();
            ShowFailed(ex.Message, Tx.T("common.back"), BackToForm, ex, "upload starten");
            return;
        }

        // The shared send-and-finish path, also used by Resume after an interruption.
        await SendAndFinishAsync();
    }

    /// <summary>Voortzetten na een onderbreking: de export hoeft niet opnieuw.</summary>
    private void Resume() =>
        Run("hervatten", SendAndFinishAsync, Tx.T("common.back"), BackToForm);

    /// <summary>
    /// Verzenden, afronden en de verwerking door de server volgen tot het einde.
    /// </summary>
    private async Task SendAndFinishAsync()
    {
        _busy = true;
        HideMessage();
        CloseButton.Content = Tx.T("common.cancel");
        SetPrimary(null, null);
        // After a cancellation or interruption the old token may be cancelled, so a new one is
        // created.
        if (_cts == null || _cts.IsCancellationRequested) _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        // Na een onderbreking is er nog geen signaal; op de normale weg bestaat het al.
        if (_run == null) StartRun(3);
        string? openUrl = null;
        try
        {
            // Starts the bar at the share already confirmed. For example, 30 of 120 bytes
            // confirmed gives 25; a size of 0 gives 0.
            ShowProgress(Tx.T("publish.step3"), _upload!.Size == 0 ? 0 : 100.0 * _upload.Confirmed / _upload.Size, null);
            var progress = new Progress<UploadProgress>(p =>
            {
                Bar.Value = p.Fraction * 100;
                StepDetail.Text = Tx.F("publish.uploadProgress", WindowHelper.Size(p.Sent), WindowHelper.Size(p.Total));
            });

            var uploader = _uploader!;
            var upload = _upload!;
            // Sends the remaining data; an interruption raises UploadInterruptedException and
            // keeps the state for Resume.
            await RunInBackground(() => uploader.SendAsync(upload, progress, ct));

            ShowProgress(Tx.T("publish.step3Finishing"), null, Tx.T("publish.serverChecks"));
            var complete = await RunInBackground(() => uploader.CompleteAsync(upload, ct));
            // Cleared after completion, so a later cancellation does not try to cancel a finished
            // upload.
            _upload = null;
            DeleteTemp();
            ConnectLog.Info("uploaden", "Versie " + complete.Version?.Number + " van model " + complete.Model?.Id
                + (complete.Unchanged ? " ongewijzigd." : " binnen."));
            RememberPublished();
            // Tells the run signal which model the server used, which matters for a new model
            // whose id was unknown before.
            _run?.SetModel(complete.Model!.Id, complete.Model.Name);

            openUrl = _client!.ViewerUrl(_projectId!, complete.Model!.Id);

            // The server reports the content as unchanged: the run ends here without waiting for
            // processing.
            if (complete.Unchanged)
            {
                _busy = false;
                EndRun("klaar");
                CloseButton.Content = Tx.T("common.close");
                ProgressPanel.Visibility = Visibility.Collapsed;
                // The out flag tells whether the result is free of warnings; it also sets the
                // colour of the message.
                var unchangedText = PublishResultText.Unchanged(complete, !string.IsNullOrWhiteSpace(CommentBox.Text), out var unchangedOk);
                if (!unchangedOk) ConnectLog.Info("verwerken", "Waarschuwing van PeldeFen: " + complete.Version!.ContentWarning);
                ShowMessage(unchangedText, unchangedOk);
                SetPrimary(Tx.T("publish.openInPeldefen"), () => OpenUrlSafe(openUrl!));
                return;
            }

            _busy = false;
            // _busy is cleared and _processing set, so closing no longer asks for confirmation and
            // only stops the watching.
            _processing = true;
            _run?.Step(4);
            CloseButton.Content = Tx.T("common.close");
            ShowProgress(Tx.T("publish.step4"), null, Tx.F("publish.received", complete.Version!.Number, complete.Model!.Name));
            var versionId = complete.Version.Id;
            var statusProgress = new Progress<VersionInfo>(v => StepText.Text = Tx.F("publish.step4Status", v.StatusText));
            // Polls the version until processing ends, updating the step text with each status.
            var result = await RunInBackground(() => uploader.WaitForProcessingAsync(versionId, statusProgress, ct));

            _processing = false;
            // Only the status "klaar" counts as success; any other final status is reported as a
            // failure.
            EndRun(result.Status == "klaar" ? "klaar" : "fout");
            // Success with a content warning is shown in the error colour, with the warning text
            // and the viewer button.
            if (result.Status == "klaar" && !string.IsNullOrWhiteSpace(result.ContentWarning))
            {
                ConnectLog.Info("verwerken", "Waarschuwing van PeldeFen: " + result.ContentWarning);
                ProgressPanel.Visibility = Visibility.Collapsed;
                ShowMessage(Tx.F("publish.doneWithWarning", result.Number, complete.Model!.Name,
                    result.ContentWarning), false);
                SetPrimary(Tx.T("publish.openInPeldefen"), () => OpenUrlSafe(openUrl!));
            }
            else if (result.Status == "klaar")
            {
                ProgressPanel.Visibility = Visibility.Collapsed;
                ShowMessage(Tx.F("publish.done", result.Number, complete.Model!.Name), true);
                SetPrimary(Tx.T("publish.openInPeldefen"), () => OpenUrlSafe(openUrl!));
            }
            else
            {
                // Processing failed on the server. The primary button opens the viewer instead of
                // returning to the form.
                ConnectLog.Info("verwerken", "Verwerking mislukt: " + result.Error);
                ShowFailed(Tx.F("publish.processingFailed",
                    string.IsNullOrWhiteSpace(result.Error) ? Tx.T("publish.unknownError") : result.Error),
                    Tx.T("publish.viewInPeldefen"), () => OpenUrlSafe(openUrl!));
            }
        }
        catch (UploadInterruptedException ex)
        {
            // _upload keeps its state here, so the resume button continues from the confirmed byte
            // count.
            ConnectLog.Error("uploaden", ex, "Onderbroken bij " + ex.State.Confirmed + " van " + ex.State.Size);
            _busy = false;
            EndRun("fout");
            StepText.Text = Tx.F("publish.interruptedAt", WindowHelper.Size(ex.State.Confirmed), WindowHelper.Size(ex.State.Size));
            StepDetail.Text = "";
            ShowMessage(ex.Message, false, ex);
            SetPrimary(Tx.T("publish.resume"), Resume);
        }
        catch (OperationCanceledException)
        {
            // A cancellation while processing means the window is closing. The upload is already
            // done, so nothing is cancelled or shown.
            if (_processing)
            {
                // Het uploaden is klaar; alleen het volgen van de verwerking stopt hier.
                _processing = false;
                return;
            }
            Cancelled();
        }
        catch (Exception ex)
        {
            // After the upload, a failure leaves the server result unknown. The run is then
            // reported as let go and the viewer is offered instead of a retry.
            var wasProcessing = _processing;
            _processing = false;
            _busy = false;
            EndRun(wasProcessing ? "losgelaten" : "fout");
            if (wasProcessing && openUrl != null)
            {
                var url = openUrl;
                ShowFailed(Tx.F("publish.statusUnknown", FriendlyError.Message(ex)),
                    Tx.T("publish.viewInPeldefen"),
                    () => OpenUrlSafe(url), ex, "verwerken");
                return;
            }
            ShowFailed(FriendlyError.Message(ex), Tx.T("common.back"), BackToForm, ex, "uploaden");
            // Before completion, a failure also cancels the open upload on the server.
            await CancelUploadQuietly();
        }
        finally
        {
            // Clears _busy on every exit except while processing is still being followed.
            if (!_processing) _busy = false;
        }
    }

    private void Cancelled()
    {
        _busy = false;
        EndRun("geannuleerd");
        ConnectLog.Info("annuleren", "Door de gebruiker geannuleerd.");
        ShowFailed(Tx.T("publish.cancelled"), Tx.T("common.back"), BackToForm);
        // Fire-and-forget: CancelUploadQuietly logs its own errors.
        _ = CancelUploadQuietly();
    }

    private async Task CancelUploadQuietly()
    {
        // Takes the upload and clears the field first, so a second caller finds nothing to cancel.
        var upload = _upload;
        _upload = null;
        var uploader = _uploader;
        try
        {
            // Waits for the active task first, so the upload is not cancelled while a send is
            // still running.
            await WaitActiveAsync(_active);
            if (upload != null && uploader != null) await uploader.CancelAsync(upload);
        }
        catch (Exception ex)
        {
            ConnectLog.Error("annuleren", ex);
        }
        DeleteTemp();
    }

    /// <summary>
    /// Only waits for the task to end; its result and any exception are ignored here.
    /// </summary>
    private static async Task WaitActiveAsync(Task? task)
    {
        if (task == null) return;
        try
        {
            await task;
        }
        catch (Exception)
        {
        }
    }

    private void BackToForm()
    {
        HideMessage();
        ShowForm();
    }

    // -- Het publicatiesignaal ---------------------------------------------

    /// <summary>
    /// Start het signaal dat de server de voortgang van deze publicatie laat volgen.
    /// </summary>
    private void StartRun(int step)
    {
        // Copies the signal client and project id now, so the callback keeps using them even after
        // the fields change.
        var client = _signalClient;
        var projectId = _projectId;
        _run = new PublishRunSignal(
            (r, ct) => client!.SendPublishSignalAsync(projectId!, r, ct),
            _runModelId, _runModelName ?? _modelName);
        _run.Start(step);
    }

    private void EndRun(string outcome)
    {
        // Takes and clears _run before finishing, so repeated calls report one outcome only.
        var run = _run;
        _run = null;
        run?.Finish(outcome);
    }

    private void ShowUnchanged(UnchangedInfo u, string projectId)
    {
        // The pre-check found no change since an existing version, so nothing was exported.
        ConnectLog.Info("controle", $"Niets gewijzigd sinds versie {u.Number} van model {u.ModelId}; niet geëxporteerd.");
        ProgressPanel.Visibility = Visibility.Collapsed;
        ShowMessage(Tx.F("publish.unchanged", u.Number, u.ModelName), true);
        CloseButton.Content = Tx.T("common.close");
        var openUrl = _client!.ViewerUrl(projectId, u.ModelId);
        SetSecondary(Tx.T("publish.openInPeldefen"), () => OpenUrlSafe(openUrl));
        // Publishing again with publishAnyway skips the warning dialog and passes the flag to the
        // gate decision.
        SetPrimary(Tx.T("publish.publishAnyway"), () => Publish(publishAnyway: true, null));
    }

    private void ShowBlocked(CoordinateCheck c)
    {
        ConnectLog.Info("controle", "Geblokkeerd: " + c.Message);
        ProgressPanel.Visibility = Visibility.Collapsed;
        // When the user cannot override, the message says so and the primary button is hidden.
        ShowMessage(c.CanOverride ? c.Message : c.Message + " " + Tx.T("publish.onlyAdminOverride"), false);
        CloseButton.Content = Tx.T("common.close");
        SetSecondary(Tx.T("common.back"), BackToForm);
        if (!c.CanOverride)
        {
            SetPrimary(null, null);
            return;
        }
        OverrideBox.Text = "";
        OverridePanel.Visibility = Visibility.Visible;
        // The reason is read from the box at click time, trimmed.
        SetPrimary(Tx.T("publish.publishAnyway"), () => Publish(publishAnyway: true, OverrideBox.Text.Trim()));
        // Disabled until OverrideBox_TextChanged sees a reason that is not blank.
        PrimaryButton.IsEnabled = false;
        OverrideBox.Focus();
    }

    private void OverrideBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        PrimaryButton.IsEnabled = !string.IsNullOrWhiteSpace(OverrideBox.Text);
    }

    /// <summary>
    /// De gele strook voor de melding van de controle. Leeg bij een leeg antwoord,
    /// zodat het oude bericht niet blijft staan als er nu niets te zeggen is.
    /// </summary>
    private void ShowNotice(string? text)
    {
        // A notice with text is logged; an empty one hides the panel so an older notice
        // disappears.
        if (!string.IsNullOrWhiteSpace(text))
            ConnectLog.Info("controle", text);
        NoticeText.Text = text ?? "";
        NoticePanel.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Primary_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _primaryAction?.Invoke();
    }

    private void Secondary_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _secondaryAction?.Invoke();
    }

    private void Close_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        Close();
    }

    private void Settings_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Opened modally; true means the settings were saved and the window reconnects.
        var window = new SettingsWindow(_settings, false)
        {
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // The language is compared before and after, because it can change even when the dialog is
        // cancelled.
        var before = Taal.Current;
        var changed = window.ShowDialog() == true;
        if (before != Taal.Current)
        {
            ApplyTexts();
            if (_choicesReady) { UpdateViewNote(); UpdateConfigNote(); }
            // When a reconnect follows, LoadAsync sets the signed-in subtitle, so the plain one is
            // reset only otherwise.
            if (!changed) SubTitle.Text = Tx.F("publish.subtitle", _modelName);
            CloseButton.Content = Tx.T("common.cancel");
            UpdateFormPrimary();
        }
        if (changed)
            Reload();
    }

    private void OpenLog_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var path = ConnectLog.DefaultPath;
        try
        {
            // Opens the log file, or its folder when the file does not exist yet, through the
            // shell.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(File.Exists(path) ? path : Path.GetDirectoryName(path)!) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // A failure to open is shown in the detail text, with the path, so the user can find
            // the log by hand.
            DetailText.Text = Tx.F("publish.logOpenFailed", path, ex.Message);
        }
    }

    private void OpenUrlSafe(string url)
    {
        try
        {
            // A failure to open the browser shows the link, so the user can copy it.
            WindowHelper.OpenUrl(url);
        }
        catch (Exception ex)
        {
            ConnectLog.Error("browser openen", ex);
            ShowMessage(Tx.F("publish.browserFailed", url), false, ex);
        }
    }

    // -- Sluiten -----------------------------------------------------------

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Confirmation is asked only while a run is busy; No keeps the window open.
        if (_busy && MessageBox.Show(this, Tx.T("publish.stopQuestion"),
                "PeldeFen", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            e.Cancel = true;
            return;
        }
        _closed = true;
        // A run that was only following processing is reported as let go; any other run as
        // cancelled.
        EndRun(_processing ? "losgelaten" : "geannuleerd");

        // Het opruimen loopt op de achtergrond door, nadat de lopende taak gestopt is.
        _cts?.Cancel();
        // The upload and the temporary folder are taken from the fields and cleared, so only the
        // cleanup task owns them.
        var upload = _upload;
        _upload = null;
        var uploader = _uploader;
        var finishing = _active;
        var temp = _temp;
        _temp = null;
        // The cleanup waits for the running task, then cancels the open upload and removes the
        // temporary folder, without holding up the close.
        _ = Task.Run(async () =>
        {
            await WaitActiveAsync(finishing);
            if (upload != null && uploader != null) await uploader.CancelAsync(upload);
            temp?.Dispose();
        });
        base.OnClosing(e);
    }

    protected override void OnClosed(System.EventArgs e)
    {
        // Matches the subscription made in the constructor.
        Dispatcher.UnhandledException -= OnDispatcherUnhandledException;
        base.OnClosed(e);
    }

    // -- Hulp: toestand ----------------------------------------------------

    private void ShowForm()
    {
        ProgressPanel.Visibility = Visibility.Collapsed;
        SizeInfo.Visibility = Visibility.Collapsed;
        ShowNotice(null);
        SetSecondary(null, null);
        FormPanel.Visibility = Visibility.Visible;
        SettingsButton.Visibility = Visibility.Visible;
        // Refreshes the view note, because the previous publish may have changed the remembered
        // count.
        if (_choicesReady) UpdateViewNote();
        CloseButton.Content = Tx.T("common.cancel");
        UpdateFormPrimary();
    }

    private void UpdateFormPrimary()
    {
        // Runs only while the form is shown, so a progress or result state keeps its own buttons.
        if (FormPanel.Visibility != Visibility.Visible) return;
        // A failed model load turns the primary button into a retry.
        if (_modelsFailed) { SetPrimary(Tx.T("common.retry"), ReloadModels); return; }
        SetPrimary(Tx.T("publish.publish"), Publish);
        // Enabled only when the models of the selected project have loaded; SetPrimary enabled it
        // just before.
        PrimaryButton.IsEnabled = ProjectBox.SelectedItem != null
                                  && _modelsFor == ProjectBox.SelectedItem;
    }

    private void ShowProgress(string step, double? percent, string? detail = null)
    {
        ProgressPanel.Visibility = Visibility.Visible;
        StepText.Text = step;
        // A null percent makes the bar indeterminate. A null detail keeps the previous text, while
        // an empty string clears it.
        Bar.IsIndeterminate = percent == null;
        if (percent != null) Bar.Value = percent.Value;
        if (detail != null) StepDetail.Text = detail;
    }

    private void ShowFailed(string text, string primaryText, Action primary, Exception? ex = null, string? step = null)
    {
        // Logged only when an exception is given, under the named step, or "publiceren" by
        // default.
        if (ex != null)
            ConnectLog.Error(step ?? "publiceren", ex);
        ProgressPanel.Visibility = Visibility.Collapsed;
        FormPanel.Visibility = Visibility.Collapsed;
        ShowMessage(text, false, ex);
        CloseButton.Content = Tx.T("common.close");
        SetPrimary(primaryText, primary);
    }

    private void ShowMessage(string text, bool ok, Exception? ex = null)
    {
        Message.Text = text;
        // Uses the OkText or ErrorText brush from the resources, depending on ok.
        Message.Foreground = (System.Windows.Media.Brush)FindResource(ok ? "OkText" : "ErrorText");
        Message.Visibility = Visibility.Visible;
        if (ex == null)
        {
            DetailsPanel.Visibility = Visibility.Collapsed;
            return;
        }
        // Details appear only when the exception yields any; otherwise only the panel, without
        // detail text, is shown.
        var detail = FriendlyError.Details(ex);
        DetailText.Text = string.IsNullOrWhiteSpace(detail) ? "" : Tx.F("publish.details", detail);
        DetailText.Visibility = string.IsNullOrWhiteSpace(detail) ? Visibility.Collapsed : Visibility.Visible;
        DetailsPanel.Visibility = Visibility.Visible;
    }

    private void HideMessage()
    {
        Message.Visibility = Visibility.Collapsed;
        DetailsPanel.Visibility = Visibility.Collapsed;
        // Also hides the override panel, so a coordinate override prompt disappears with the
        // message.
        OverridePanel.Visibility = Visibility.Collapsed;
    }


    private void SetPrimary(string? text, Action? action)
    {
        _primaryAction = action;
        // A null action hides the button. Every call re-enables it, so callers that want it
        // disabled set that afterwards.
        PrimaryButton.Visibility = action == null ? Visibility.Collapsed : Visibility.Visible;
        PrimaryButton.IsEnabled = true;
        if (text != null) PrimaryButton.Content = text;
    }

    private void SetSecondary(string? text, Action? action)
    {
        _secondaryAction = action;
        SecondaryButton.Visibility = action == null ? Visibility.Collapsed : Visibility.Visible;
        if (text != null) SecondaryButton.Content = text;
    }

    private void TrySaveSettings()
    {
        // A failure to save is logged only and does not interrupt publishing.
        try { SettingsStore.Save(_settings); }
        catch (Exception ex) { ConnectLog.Error("instellingen opslaan", ex); }
    }

    /// <summary>
    /// Bewaart het aantal elementen en de view van wat net gepubliceerd is.
    /// </summary>
    private void RememberPublished()
    {
        // Skips when no upload was recorded. Resetting to zero afterwards saves each publish once.
        if (_publishedElements <= 0) return;
        var prefs = _settings.RememberFor(_model.ModelKey);
        prefs.LastElements = _publishedElements;
        prefs.LastViewName = _publishedView;
        _publishedElements = 0;
        TrySaveSettings();
    }

    // -- Hulp: bestanden ---------------------------------------------------

    private static void TryDeleteFile(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        // Deleting is best effort; a file that is locked or missing is left alone.
        try { File.Delete(path); }
        catch (Exception) { }
    }

    private void DeleteTemp()
    {
        // Clears the field before disposing, so a second call does nothing.
        var temp = _temp;
        _temp = null;
        temp?.Dispose();
    }
}
