/*
 * Lets the user set the server address, the API key and the interface language, and tests a
 * connection before saving server and key. The constructor fills the fields from ConnectSettings.
 * ApplyTexts sets every caption and runs again after a language switch. Saving first stores a
 * changed language on its own, then normalizes the address and resolves the key, reusing the
 * stored key when the box is empty. Server and key are written only after GetMeAsync succeeds, and
 * the dialog then closes with DialogResult true.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using PeldeFen.Connect.Core;

namespace PeldeFen.Connect.Revit
{
    /// <summary>De twee koppelingsgegevens: het PeldeFen-adres en de API-sleutel.</summary>
    public partial class SettingsWindow : Window
    {
        private readonly ConnectSettings _settings;
        private readonly Boolean _firstRun;
        private String _shownLanguage;

        public SettingsWindow(ConnectSettings settings, Boolean firstRun)
        {
            InitializeComponent();
            Logo.Source = Icons.Publish(32);
            _settings = settings;
            _firstRun = firstRun;

            // A blank stored server is replaced by a default address, so the field is not empty
            // when the window opens.
            ServerBox.Text = String.IsNullOrWhiteSpace(settings.Server) ? "https://app.example" : settings.Server;

            LanguageBox.ItemsSource = Taal.Supported.Select(c => new LanguageChoice(c)).ToList();
            _shownLanguage = Taal.Current;
            LanguageBox.SelectedValue = _shownLanguage;

            ApplyTexts();

            // Focus goes to the key box unless a key is already stored, in which case the server
            // box gets it.
            Loaded += (s, e) => (settings.HasApiKey ? (Control)ServerBox : KeyBox).Focus();
        }

        private void ApplyTexts()
        {
            Title = Tx.T("settings.windowTitle");
            AutomationProperties.SetName(Logo, Tx.T("common.logoName"));
            Heading.Text = Tx.T(_firstRun ? "settings.headingFirst" : "settings.heading");
            Intro.Text = Tx.T(_firstRun ? "settings.introFirst" : "settings.intro");
            ServerLabel.Text = Tx.T("settings.server");
            KeyLabel.Text = Tx.T("settings.key");
            KeyHint.Text = Tx.T("settings.keyHint") + " ";
            AccountLinkText.Text = Tx.T("settings.openPeldefen");
            LanguageLabel.Text = Tx.T("settings.language");
            SaveButton.Content = Tx.T("common.save");
            CancelButton.Content = Tx.T("common.cancel");

            // Shows a masked form of the stored key. An unreadable key shows a short message
            // instead of failing the window.
            if (_settings.HasApiKey)
            {
                String shown;
                try { shown = KeyMask.Mask(_settings.GetApiKey()); }
                catch (PeldeFenException) { shown = Tx.T("settings.keyUnreadableShort"); }
                SavedKey.Text = Tx.F("settings.savedKey", shown);
                SavedKey.Visibility = Visibility.Visible;
            }
        }

        private void SaveLanguage()
        {
            // A null from ChoiceToSave means nothing is stored and the texts are left as they are.
            var choice = Taal.ChoiceToSave(_shownLanguage, LanguageBox.SelectedValue as String);
            if (choice == null) return;
            _settings.Language = choice;
            _shownLanguage = choice;

            // A failed write is only logged; the language still switches for this session.
            try { SettingsStore.Save(_settings, null); }
            catch (Exception e) { ConnectLog.Error("taal opslaan", e); }
            Taal.Set(choice);
            ApplyTexts();
        }

        private async void Save_Click(Object sender, RoutedEventArgs e)
        {
            // The language is stored even when the server or key check below fails.
            SaveLanguage();
            String server;
            try { server = ServerAddress.Normalize(ServerBox.Text); }
            catch (PeldeFenException ex) { ShowStatus(ex.Message, false); return; }

            // Leeg veld + bestaande sleutel = server wijzigen, de sleutel blijft.
            var key = KeyBox.Password.Trim();
            if (key.Length == 0 && _settings.HasApiKey)
            {
                // GetApiKeyFor receives the newly normalized server. An error from it is shown,
                // and saving stops.
                try { key = _settings.GetApiKeyFor(server); }
                catch (PeldeFenException ex) { ShowStatus(ex.Message, false); return; }
            }

            if (key.Length == 0) { ShowStatus(Tx.T("settings.pasteKey"), false); return; }
            // Case-sensitive prefix check, done before any network call.
            if (!key.StartsWith("viq_", StringComparison.Ordinal)) { ShowStatus(Tx.T("settings.notViqKey"), false); return; }

            // Disabled during the test so a second click cannot start another test while this one
            // runs. The finally block enables it again.
            SaveButton.IsEnabled = false;
            ShowStatus(Tx.T("settings.testing"), null);
            try
            {
                using (var client = new PeldeFenClient(server, key))
                {
                    var me = await client.GetMeAsync();
                    // Server and key are stored only after GetMeAsync succeeds, so a failed test
                    // leaves them unchanged.
                    _settings.Server = server;
                    _settings.SetApiKey(key, server);
                    SettingsStore.Save(_settings);

                    ShowStatus(Tx.F("settings.connected", me.Name), true);
                    // A short pause so the success message is visible before setting DialogResult
                    // closes the dialog.
                    await System.Threading.Tasks.Task.Delay(700);
                    DialogResult = true;
                }
            }
            catch (PeldeFenException ex)
            {
                ConnectLog.Error("instellingen opslaan", ex);
                ShowStatus(ex.Message, false);
            }
            catch (Exception ex)
            {
                ConnectLog.Error("instellingen opslaan", ex);
                // PeldeFenException messages are shown as they are. Any other exception is
                // reworded through FriendlyError and wrapped in a save-failed text.
                ShowStatus(Tx.F("settings.saveFailed", FriendlyError.Message(ex)), false);
            }
            finally
            {
                SaveButton.IsEnabled = true;
            }
        }

        private void AccountLink_Click(Object sender, RoutedEventArgs e)
        {
            try
            {
                // Uses the address currently in the box, not the saved one. A normalization error
                // is shown in the status line.
                WindowHelper.OpenUrl(ServerAddress.Normalize(ServerBox.Text) + "/account");
            }
            catch (Exception ex)
            {
                ShowStatus(ex.Message, false);
            }
        }

        private void ShowStatus(String text, Boolean? ok)
        {
            Status.Text = text;
            // Null means a neutral progress text with the Muted brush. True and false pick the OK
            // or error brush from the window resources.
            Status.Foreground = ok.HasValue
                ? (System.Windows.Media.Brush)FindResource(ok.Value ? "OkText" : "ErrorText")
                : (System.Windows.Media.Brush)FindResource("Muted");
            Status.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Item for the language box, pairing a language code with that language's own name.
    /// </summary>
    public sealed class LanguageChoice
    {
        public LanguageChoice(String code) { Code = code; Name = Taal.NativeName(code); }
        public String Code { get; }
        public String Name { get; }
    }
}
