/*
 * Adds the PeldeFen Connect buttons to Revit's Add-Ins ribbon and runs the commands they start.
 * OnStartup loads the settings to set up the language, builds both buttons, and then keeps their
 * texts in step with Taal.Changed and their icons in step with Revit's theme, through the static
 * button fields. PublishCommand and SettingsCommand each record Revit's user identity and refresh
 * the language before opening their window. Publishing first checks that an editable project model
 * is open and, if no API key is stored, sends the user through the settings window. ExportProgress
 * shows an elapsed-time window on its own UI thread and reads the live export progress from
 * Revit's status bar through RevitStatusBar.
 */
using System;
using System.Reflection;
using System.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PeldeFen.Connect.Core;

namespace PeldeFen.Connect.Revit;

/// <summary>
/// Starts PeldeFen Connect from within Revit: ribbon buttons that open the publish window
/// and the settings window.
/// </summary>
public sealed class App : IExternalApplication
{
    // Buttons are stored so that the language can be changed afterwards.
    private static PushButton? _publish;
    /// <summary>
    /// Both fields stay null if startup fails before AddItem, or if AddItem returns something other
    /// than a PushButton. SetTexts and SetIcons check for that.
    /// </summary>
    private static PushButton? _settings;

    public Result OnStartup(UIControlledApplication app)
    {
        // The host label goes to the log. A failure here is swallowed so that logging details can
        // never stop startup.
        try { ConnectLog.Host = "Revit " + app.ControlledApplication.VersionNumber; } catch (Exception) { }

        try
        {
            // The language is set up before the buttons are built, because every button text below
            // comes from Tx.T. If this step fails it is only logged, and the ribbon is still
            // created.
            var s = SettingsStore.Load();
            Taal.Initialize(s);
            ConnectLog.Info("taal", Taal.Describe(s));
        }
        catch (Exception ex)
        {
            ConnectLog.Error("taal", ex);
        }

        try
        {
            // Any exception from here to the event subscriptions ends startup with Result.Failed
            // and a dialog, instead of leaving a half-built panel unreported.
            var panel = app.CreateRibbonPanel(Tab.AddIns, RibbonLayout.PanelName);
            // Both buttons point at this same assembly. Revit loads the command class named by
            // each button's full type name from it.
            var assembly = Assembly.GetExecutingAssembly().Location;

            var publish = new PushButtonData(
                RibbonLayout.PublishButton,
                Tx.T("ribbon.publish"),
                assembly,
                typeof(PublishCommand).FullName!)
            {
                ToolTip = Tx.T("ribbon.publishTip"),
                LongDescription = Tx.T("ribbon.publishLong"),
                LargeImage = Icons.Publish(32, IsDark()),
                Image = Icons.Publish(16, IsDark()),
            };

            // Only this button names AlwaysAvailable as its availability class. The publish button
            // uses Revit's default availability.
            var settings = new PushButtonData(
                RibbonLayout.SettingsButton,
                Tx.T("ribbon.settings"),
                assembly,
                typeof(SettingsCommand).FullName!)
            {
                ToolTip = Tx.T("ribbon.settingsTip"),
                LargeImage = Icons.Settings(32, IsDark()),
                Image = Icons.Settings(16, IsDark()),
                AvailabilityClassName = typeof(AlwaysAvailable).FullName!,
            };

            // link-to-help on the button itself
            publish.SetContextualHelp(Help());
            // Each button gets its own ContextualHelp object. The URL is built from the current
            // language, which is why SetTexts rebuilds it later.
            settings.SetContextualHelp(Help());

            // The results are kept in the static fields, so that the language and theme handlers
            // can update the buttons later.
            _publish = panel.AddItem(publish) as PushButton;
            _settings = panel.AddItem(settings) as PushButton;

            // The language sets the texts, the icon colour follows the theme.
            Taal.Changed += SetTexts;
            // Subscriptions are made only after the fields are assigned, so neither handler can
            // run against buttons that are not there yet.
            app.ThemeChanged += (_, _) => SetIcons();
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            ConnectLog.Error("opstarten", ex);
            // The dialog text goes through Tx.F, so it uses whatever language setup succeeded
            // above.
            TaskDialog.Show("PeldeFen Connect", Tx.F("app.startFailed", ex.Message));
            return Result.Failed;
        }
    }

    public Result OnShutdown(UIControlledApplication app) => Result.Succeeded;

    /// <summary>Button help (F1) points to the guide in the current language.</summary>
    private static ContextualHelp Help() => new(
        ContextualHelpType.Url, RibbonLayout.HelpUrl(Taal.Current));

    /// <summary>
    /// Returns false if the theme cannot be read, so the light icon set is used as the fallback.
    /// </summary>
    private static bool IsDark()
    {
        try { return UIThemeManager.CurrentTheme == UITheme.Dark; }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Runs on every Taal.Changed event. It reapplies every text that OnStartup set, and the help
    /// link too, so that F1 opens the guide in the new language.
    /// </summary>
    private static void SetTexts()
    {
        try
        {
            if (_publish is not null)
            {
                _publish.ItemText = Tx.T("ribbon.publish");
                _publish.ToolTip = Tx.T("ribbon.publishTip");
                _publish.LongDescription = Tx.T("ribbon.publishLong");
            }
            if (_settings is not null)
            {
                _settings.ItemText = Tx.T("ribbon.settings");
                _settings.ToolTip = Tx.T("ribbon.settingsTip");
            }
            _publish?.SetContextualHelp(Help());
            _settings?.SetContextualHelp(Help());
        }
        catch (Exception ex)
        {
            // Errors are logged, not rethrown, because an exception here would escape into whoever
            // raised Taal.Changed.
            ConnectLog.Error("lintteksten", ex);
        }
    }

    private static void SetIcons()
    {
        try
        {
            // The theme is read once, so the large and small icons of both buttons always match.
            var dark = IsDark();
            if (_publish is not null)
            {
                _publish.LargeImage = Icons.Publish(32, dark);
                _publish.Image = Icons.Publish(16, dark);
            }
            if (_settings is not null)
            {
                _settings.LargeImage = Icons.Settings(32, dark);
                _settings.Image = Icons.Settings(16, dark);
            }
        }
        catch (Exception ex)
        {
            ConnectLog.Error("thema-iconen", ex);
        }
    }
}

/// <summary>Open the publish window for the active model.</summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public sealed class PublishCommand : IExternalCommand
{
    /// <summary>
    /// Publishing uses a manual transaction mode. That leaves any model changes to the code behind
    /// the publish window.
    /// </summary>
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        // The language may have changed since start-up; refresh it first.
        LanguageCheck.Refresh(SettingsStore.Load());
        // ActiveUIDocument is null when no model is open. The null-conditional then leaves
        // document null, and the first check below handles that case.
        var document = data.Application.ActiveUIDocument?.Document;
        // Identity is captured before the model checks, so it is recorded even when the command is
        // cancelled.
        RevitIdentity.Capture(data.Application);
        if (document is null)
        {
            TaskDialog.Show("PeldeFen", Tx.T("command.openModel"));
            return Result.Cancelled;
        }
        // The checks run in order: no model, family document, read-only model. Each one cancels
        // with its own message, and nothing is opened.
        if (document.IsFamilyDocument)
        {
            TaskDialog.Show("PeldeFen", Tx.T("command.family"));
            return Result.Cancelled;
        }
        if (document.IsReadOnly)
        {
            TaskDialog.Show("PeldeFen", Tx.T("command.readOnly"));
            return Result.Cancelled;
        }

        try
        {
            var owner = data.Application.MainWindowHandle;

            var settings = SettingsStore.Load();
            // With no API key stored, the settings window opens first; its second argument is true
            // here and false in SettingsCommand. Closing it without a true result cancels
            // publishing.
            if (!settings.HasApiKey)
            {
                var first = new SettingsWindow(settings, true);
                WindowHelper.SetOwner(first, owner);
                var saved = first.ShowDialog();
                if (saved != true)
                    return Result.Cancelled;
                // Settings are reloaded from the store after the window was saved, so the publish
                // window gets the saved values rather than the copy loaded before.
                settings = SettingsStore.Load();
            }

            var window = new PublishWindow(new RevitPublishModel(document), settings);
            WindowHelper.SetOwner(window, owner);
            window.ShowDialog();
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            ConnectLog.Error("publiceren", ex);
            // message is set as well as shown in the dialog. The dialog adds the log path so the
            // full exception can be found.
            message = FriendlyError.Message(ex);
            TaskDialog.Show("PeldeFen",
                message + Environment.NewLine + Environment.NewLine
                + Tx.F("command.detailsIn", ConnectLog.DefaultPath));
            return Result.Failed;
        }
    }
}

/// <summary>What Revit reported about the person using it.</summary>
internal static class RevitIdentity
{
    /// <summary>
    /// Each lookup has its own try, so a failing user name still lets the login lookup run.
    /// </summary>
    public static void Capture(UIApplication uiapp)
    {
        // Revit's user name; available without signing in.
        try { ClientIdentity.RevitUser = uiapp.Application.Username; }
        catch (Exception) { }

        // A failed login lookup must never block the command.
        try
        {
            var loggedIn = Autodesk.Revit.ApplicationServices.Application.IsLoggedIn;
            // LoginUserId is read only when logged in. Otherwise the id is passed as null.
            ClientIdentity.SetAutodesk(loggedIn, loggedIn ? uiapp.Application.LoginUserId : null);
        }
        catch (Exception ex)
        {
            // Both values become null on failure, so no earlier login state is left recorded.
            ClientIdentity.SetAutodesk(null, null);
            ConnectLog.Error("autodesk-login", ex);
        }
    }
}

/// <summary>
/// Refreshes the interface language, so that a change during the session shows.
/// </summary>
internal static class LanguageCheck
{
    public static void Refresh(ConnectSettings settings)
    {
        try
        {
            // The old language is captured before Refresh. That way the log line shows old -> new,
            // and it is written only when Refresh reports a change.
            var was = Taal.Current;
            if (Taal.Refresh(settings))
                ConnectLog.Info("taal", was + " -> " + Taal.Describe(settings));
        }
        catch (Exception ex)
        {
            ConnectLog.Error("taal", ex);
        }
    }
}

/// <summary>The ribbon buttons are always available, independent of the open model.</summary>
public sealed class AlwaysAvailable : IExternalCommandAvailability
{
    /// <summary>
    /// Returns true whether or not a document is open or anything is selected.
    /// </summary>
    public bool IsCommandAvailable(UIApplication app, CategorySet selectedCategories) => true;
}

/// <summary>Open the settings window.</summary>
[Transaction(TransactionMode.ReadOnly)]
public sealed class SettingsCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        try
        {
            // The order is identity, settings, then language refresh, all inside one try, so any
            // failure is logged and reported the same way.
            RevitIdentity.Capture(data.Application);
            var settings = SettingsStore.Load();
            // Same reason as in PublishCommand.
            LanguageCheck.Refresh(settings);
            var window = new SettingsWindow(settings, false);
            WindowHelper.SetOwner(window, data.Application.MainWindowHandle);
            window.ShowDialog();
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            ConnectLog.Error("instellingen", ex);
            message = FriendlyError.Message(ex);
            TaskDialog.Show("PeldeFen", message);
            return Result.Failed;
        }
    }
}

/// <summary>
/// Progress window while a model is being exported: a bar with the time elapsed, so that it is
/// clear Revit did not freeze.
/// </summary>
internal sealed class ExportProgress : IDisposable
{
    // Navy, accent and muted text colours.
    private static readonly System.Windows.Media.Color Navy =
        System.Windows.Media.Color.FromRgb(0x00, 0x10, 0x3B);
    private static readonly System.Windows.Media.Color Accent =
        System.Windows.Media.Color.FromRgb(0x00, 0x79, 0x6B);
    private static readonly System.Windows.Media.Color Muted =
        System.Windows.Media.Color.FromRgb(0x55, 0x60, 0x6E);

    /// <summary>
    /// The progress window lives on its own STA thread with its own dispatcher, so it keeps
    /// redrawing while Revit's main thread is busy exporting. _gate guards _closable and
    /// _dispatcher between that thread and the caller.
    /// </summary>
    private readonly Thread _thread;
    private System.Windows.Threading.Dispatcher? _dispatcher;
    private System.Windows.Window? _window;
    /// <summary>
    /// When false, the window's Closing handler cancels every close. Only Dispose sets it to true.
    /// </summary>
    private bool _closable;
    private readonly object _gate = new();
    private readonly ManualResetEventSlim _ready = new(false);

    /// <summary>
    /// The constructor starts the UI thread and waits up to five seconds for the window. On a
    /// timeout it returns anyway, and Dispose copes with a window that never appeared.
    /// </summary>
    private ExportProgress(string modelName, int elements, TimeSpan? expected,
        string? previous, nint owner)
    {
        var start = DateTime.UtcNow;

        // start is captured before the thread launches, so the elapsed time includes the time
        // spent building the window.
        _thread = new Thread(() =>
        {
            try
            {
                var window = Build(modelName, elements, expected, previous, start, owner);
                lock (_gate)
                {
                    // Dispose already ran while the window was being built: show nothing, so the
                    // thread ends here.
                    if (_closable)
                        return;
                    _window = window;
                    _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
                }
                window.Show();
                // _ready is set on success and in the catch, so the constructor's wait ends early
                // in both cases.
                _ready.Set();
                // Dispatcher.Run blocks this thread and pumps messages until Dispose calls
                // InvokeShutdown.
                System.Windows.Threading.Dispatcher.Run();
            }
            catch (Exception ex)
            {
                ConnectLog.Error("voortgangsvenster", ex);
                _ready.Set();
            }
        })
        {
            // As a background thread it cannot keep the Revit process alive if Dispose is never
            // called.
            IsBackground = true,
            Name = "PeldeFen exportvoortgang",
        };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();

        // Wait briefly until the window is visible, so that Dispose also behaves on the first time.
        _ready.Wait(TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Returns null instead of throwing when the window cannot be set up, so callers must allow for
    /// a missing progress window.
    /// </summary>
    public static ExportProgress? Show(string modelName, int elements, TimeSpan? expected,
        string? previous, nint owner)
    {
        try { return new ExportProgress(modelName, elements, expected, previous, owner); }
        catch (Exception ex)
        {
            ConnectLog.Error("voortgangsvenster", ex);
            return null;
        }
    }

    private System.Windows.Window Build(
        string modelName, int elements, TimeSpan? expected, string? previous,
        DateTime start, nint owner)
    {
        var title = new System.Windows.Controls.TextBlock
        {
            Text = Tx.T("progress.title"),
            FontSize = 16,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = new System.Windows.Media.SolidColorBrush(Navy),
        };
        var model = new System.Windows.Controls.TextBlock
        {
            Text = modelName,
            Foreground = new System.Windows.Media.SolidColorBrush(Muted),
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
            Margin = new System.Windows.Thickness(0, 4, 0, 0),
            ToolTip = modelName,
        };
        var elementsText = new System.Windows.Controls.TextBlock
        {
            Text = elements > 0 ? ElementCheck.Elements(elements) : "",
            Foreground = new System.Windows.Media.SolidColorBrush(Muted),
            Margin = new System.Windows.Thickness(0, 0, 0, 10),
        };

        // The bar runs indeterminate when no expected duration is known. Refresh switches it to a
        // determinate bar as soon as the status bar gives a percentage.
        var bar = new System.Windows.Controls.ProgressBar
        {
            Height = 8,
            Minimum = 0,
            Maximum = 100,
            IsIndeterminate = expected is null,
            // The bar colour is set in code for this simple window.
            Foreground = new System.Windows.Media.SolidColorBrush(Accent),
        };

        var time = new System.Windows.Controls.TextBlock
        {
            Margin = new System.Windows.Thickness(0, 8, 0, 0),
            Foreground = new System.Windows.Media.SolidColorBrush(Navy),
            TextWrapping = System.Windows.TextWrapping.Wrap,
        };

        var hint = new System.Windows.Controls.TextBlock
        {
            Text = ExportEstimate.HangNotice + " " + Tx.T("progress.thenUpload") + (previous is not null ? " " + previous : ""),
            Foreground = new System.Windows.Media.SolidColorBrush(Muted),
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 10, 0, 0),
        };

        var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(20) };
        foreach (var element in new System.Windows.UIElement[] { title, model, elementsText, bar, time, hint })
            panel.Children.Add(element);

        var window = new System.Windows.Window
        {
            Title = Tx.T("progress.windowTitle"),
            Content = panel,
            Width = 420,
            SizeToContent = System.Windows.SizeToContent.Height,
            ResizeMode = System.Windows.ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStyle = System.Windows.WindowStyle.ToolWindow,
            Background = System.Windows.Media.Brushes.White,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            FontSize = 13,
            Topmost = true,
        };
        System.Windows.Automation.AutomationProperties.SetName(bar, Tx.T("progress.barName"));

        if (owner != nint.Zero)
        {
            // owner is a Win32 handle, not a WPF window, so ownership is set through
            // WindowInteropHelper. A zero handle centres the window on screen instead.
            new System.Windows.Interop.WindowInteropHelper(window).Owner = owner;
            window.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
        }
        else
        {
            window.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
        }

        // This blocks closing from the title bar while the export runs. The window closes only
        // after Dispose sets _closable.
        window.Closing += (_, e) => e.Cancel = !_closable;

        // Revit's status bar shows how far the export is, once it is under way.
        var status = new RevitStatusBar(owner);

        // Three cases in order: live status text, then no estimate, then the expected duration. A
        // status reading wins over the estimate whenever one can be parsed.
        void Refresh()
        {
            var elapsed = DateTime.UtcNow - start;
            var progress = ExportEstimate.ParseStatus(status.Read());

            if (progress is not null)
            {
                bar.IsIndeterminate = false;
                // The bar is capped at 99, so it never looks finished from status text alone.
                bar.Value = Math.Min(99, progress.Percent);

                // Only from a few percent on: at the start the remaining time jumps
                // around, later the straight line is reliable.
                var rest = progress.Percent >= 5 && progress.Done > 0
                    ? ExportEstimate.Remaining(
                        elapsed,
                        TimeSpan.FromSeconds(elapsed.TotalSeconds * progress.Total / progress.Done))
                    : null;

                time.Text = Tx.F("progress.live", ElementCheck.N(progress.Done), ElementCheck.N(progress.Total), ExportEstimate.Clock(elapsed))
                    + (rest is not null ? " · " + rest : "");
                return;
            }

            // With no status and no estimate, only the elapsed clock is shown. The bar keeps its
            // last state.
            if (expected is null)
            {
                time.Text = Tx.F("progress.firstTime", ExportEstimate.Clock(elapsed));
                return;
            }

            bar.Value = ExportEstimate.Percent(elapsed, expected.Value);
            time.Text = Tx.F("progress.estimate",
                ExportEstimate.Clock(elapsed),
                ExportEstimate.Remaining(elapsed, expected.Value));
        }

        // Called once before the timer starts, so the time line is not blank for the first second.
        Refresh();

        // The timer ticks on the window's own dispatcher. That means Refresh, the RevitStatusBar
        // it uses and the controls are all touched only by the progress thread.
        var timer = new System.Windows.Threading.DispatcherTimer(
            TimeSpan.FromSeconds(1),
            System.Windows.Threading.DispatcherPriority.Normal,
            (_, _) => Refresh(),
            window.Dispatcher);

        timer.Start();
        window.Closed += (_, _) => timer.Stop();

        return window;
    }

    public void Dispose()
    {
        // _dispatcher stays null if the thread failed or is still building the window; _closable
        // then tells the thread to show nothing, and there is nothing to close.
        System.Windows.Threading.Dispatcher? dispatcher;
        // _closable is set under the lock, so a thread still building the window sees it and
        // returns without showing anything.
        lock (_gate)
        {
            _closable = true;
            dispatcher = _dispatcher;
        }
        if (dispatcher is null)
            return;

        try
        {
            // _closable is set again on the window's thread, which is where the Closing handler
            // reads it, just before Close.
            dispatcher.Invoke(() =>
            {
                _closable = true;
                _window?.Close();
            });
            dispatcher.InvokeShutdown();
            // The join is bounded to three seconds, so a stuck dispatcher cannot hang the caller.
            // The outcome is not checked.
            _thread.Join(TimeSpan.FromSeconds(3));
        }
        catch (Exception ex)
        {
            ConnectLog.Error("voortgangsvenster", ex);
        }
        _ready.Dispose();
    }
}

/// <summary>
/// Reads the text of Revit's own status bar, where the export reports its progress.
/// </summary>
internal sealed class RevitStatusBar
{
    private const uint WM_GETTEXT = 0x000D;
    private const uint SMTO_BLOCK = 0x0001;
    private const uint SMTO_ABORTIFHUNG = 0x0002;
    private const uint GA_ROOTOWNER = 3;

    /// <summary>
    /// _root is fixed at construction. _bar is a cached handle that is found again whenever it
    /// becomes invalid.
    /// </summary>
    private readonly nint _root;
    private nint _bar;
    /// <summary>
    /// MinValue makes the first Read search at once, without waiting.
    /// </summary>
    private DateTime _lastSearch = DateTime.MinValue;

    public RevitStatusBar(nint owner)
    {
        // GA_ROOTOWNER walks up to the top-level owner window. If that lookup gives zero, the
        // given handle itself is searched.
        _root = owner == nint.Zero ? nint.Zero : GetAncestor(owner, GA_ROOTOWNER);
        if (_root == nint.Zero)
            _root = owner;
    }

    /// <summary>The status text in the bar, or null if not available.</summary>
    public string? Read()
    {
        try
        {
            if (_root == nint.Zero)
                return null;

            // With Refresh calling every second, a missing bar is searched for at most once per
            // five seconds. The calls in between return null.
            if (_bar == nint.Zero || !IsWindow(_bar))
            {
                // Only search occasionally: every few seconds is enough.
                if ((DateTime.UtcNow - _lastSearch).TotalSeconds < 5)
                    return null;
                _lastSearch = DateTime.UtcNow;
                _bar = Find(_root);
                if (_bar == nint.Zero)
                    return null;
            }

            // The buffer holds 512 characters, so longer status text is cut off.
            var buffer = new System.Text.StringBuilder(512);
            // InternalGetWindowText reads the stored text without sending a message to the window,
            // so a busy Revit thread does not block it.
            if (InternalGetWindowText(_bar, buffer, buffer.Capacity) > 0)
                return buffer.ToString();

            // Fallback, also with a timeout so that a busy Revit never hangs us.
            buffer.Clear();
            // SMTO_ABORTIFHUNG returns at once for a hung window, and the 200 ms timeout bounds
            // the wait otherwise. A zero result or an empty buffer gives null.
            if (SendMessageTimeout(_bar, WM_GETTEXT, buffer.Capacity, buffer,
                    SMTO_ABORTIFHUNG | SMTO_BLOCK, 200, out _) != nint.Zero
                && buffer.Length > 0)
                return buffer.ToString();

            return null;
        }
        catch (Exception) { return null; }
    }

    private static nint Find(nint root)
    {
        nint found = nint.Zero;
        var className = new System.Text.StringBuilder(64);

        // EnumChildWindows visits all descendants, not only direct children. Returning false stops
        // at the first window whose class is the common-controls status bar class.
        EnumChildWindows(root, (h, _) =>
        {
            className.Clear();
            if (GetClassName(h, className, className.Capacity) > 0
                && className.ToString() == "msctls_statusbar32")
            {
                found = h;
                return false;
            }
            return true;
        }, nint.Zero);

        return found;
    }

    /// <summary>
    /// The lambda passed as this delegate is only needed while the synchronous EnumChildWindows
    /// call runs.
    /// </summary>
    private delegate bool EnumProc(nint hwnd, nint lParam);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool EnumChildWindows(nint parent, EnumProc proc, nint lParam);

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int GetClassName(nint hwnd, System.Text.StringBuilder name, int max);

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int InternalGetWindowText(nint hwnd, System.Text.StringBuilder text, int max);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint GetAncestor(nint hwnd, uint flags);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool IsWindow(nint hwnd);

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern nint SendMessageTimeout(
        nint hwnd, uint msg, nint wParam, System.Text.StringBuilder lParam,
        uint flags, uint timeout, out nint result);
}
