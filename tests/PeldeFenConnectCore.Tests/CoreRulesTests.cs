/*
 * Unit tests for the settings, address, language, export-choice, fingerprint, client-error and
 * identity rules of the Connect core. Each test calls the static helpers directly and builds its
 * expected texts through Tx, so the checks hold whatever the current language is. Tests that
 * change Taal.Current set it back to "nl" in a finally block, because that language is static
 * state shared by every test. HTTP behaviour is tested without a network: PeldeFenClient gets a
 * FuncHandler that answers every request in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Taal.Current is gedeeld: de tests lopen na elkaar.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeldeFen.Connect.Core.Tests
{
    /// <summary>A handler that answers every request through the given function.</summary>
    internal sealed class FuncHandler : HttpMessageHandler
    {
        private readonly Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> _answer;
        public FuncHandler(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> answer) { _answer = answer; }
        /// <summary>
        /// Nothing goes over the network. The task the function returns is what the client sees,
        /// whether that is a result, an exception or a wait that only ends on cancellation.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => _answer(request, ct);
    }

    public class CoreRulesTests
    {
        [Fact]
        public void SettingsStoreLoadsMigratesAndSavesWithoutDpapi()
        {
            // Each run gets a fresh folder under the temp directory, so no two runs or tests share
            // one settings file.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "connect.json");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The file names the retired host and holds a protected key that is never unprotected
            // here. Load is expected to move the server to the current address and write that
            // change back, which the later read of the file text checks.
            File.WriteAllText(path, "{\"server\":\"https://" + ServerAddress.RetiredHost + "\",\"apiKeyProtected\":\"AAAA\",\"language\":\"en\"}");
            var s = SettingsStore.Load(path);
            Assert.Equal("https://app.peldefen.example", s.Server);
            Assert.Equal("app.peldefen.example", s.ApiKeyHost);
            Assert.Equal("en", s.Language);
            Assert.Contains("app.peldefen.example", File.ReadAllText(path));

            // The host comparison ignores case and a trailing slash.
            Assert.True(s.ApiKeyMatches("https://APP.peldefen.example/"));
            // Asking for the key for another host throws instead of returning it. The message
            // names the stored host first, then the requested one.
            var other = Assert.Throws<PeldeFenException>(() => s.GetApiKeyFor("http://127.0.0.1:5080"));
            Assert.Equal(Tx.F("settings.keyOtherHost", "app.peldefen.example", "127.0.0.1"), other.Message);

            // Unreadable JSON does not throw: Load falls back to defaults, with the default server
            // and no stored key.
            File.WriteAllText(path, "{ gebroken");
            Assert.Equal("https://app.peldefen.example", SettingsStore.Load(path).Server);
            Assert.Null(SettingsStore.Load(path).ApiKeyProtected);
        }

        [Fact]
        public void RememberForKeepsTheNewestFiftyModelsInFront()
        {
            var s = new ConnectSettings();
            // Each of the 52 models goes to the front, and past MaxRememberedModels the oldest
            // entries, model 1 among them, drop off the end.
            for (int i = 0; i < 52; i++) s.RememberFor("model " + i).ViewKey = "v" + i;
            // Lookup trims and ignores case. It returns the existing entry with its ViewKey and
            // moves it to the front without growing the list.
            var again = s.RememberFor(" MODEL 10 ");
            Assert.Equal("v10", again.ViewKey);
            Assert.Same(again, s.Models[0]);
            Assert.Equal(ConnectSettings.MaxRememberedModels, s.Models.Count);
            Assert.Null(s.PrefsFor("model 1"));
            Assert.Same(again, s.PrefsFor("model 10"));
        }

        [Fact]
        public void ServerAddressNormalizesAndRefusesWhatIsNoAddress()
        {
            // A bare host gets https, and surrounding spaces and a trailing slash are removed. An
            // explicit http scheme and port are kept.
            Assert.Equal("https://app.peldefen.example", ServerAddress.Normalize(" app.peldefen.example/ "));
            Assert.Equal("http://127.0.0.1:5080", ServerAddress.Normalize("http://127.0.0.1:5080/"));
            // HostOf lowercases the host and drops the scheme and path. A non-http scheme gives
            // null there, while Normalize throws for it and for blank input.
            Assert.Equal("app.peldefen.example", ServerAddress.HostOf("HTTPS://App.PeldeFen.example/x"));
            Assert.Null(ServerAddress.HostOf("ftp://host"));
            Assert.Equal(Tx.T("server.empty"), Assert.Throws<PeldeFenException>(() => ServerAddress.Normalize("  ")).Message);
            Assert.Throws<PeldeFenException>(() => ServerAddress.Normalize("ftp://host"));
        }

        [Fact]
        public void TaalFollowsSettingThenPresetThenDutch()
        {
            // A supported setting wins, here given as a language name. An unsupported setting
            // falls back to the preset, with the region part dropped. If neither is supported, the
            // result is Dutch.
            Assert.Equal("de", Taal.Resolve("Deutsch", "en"));
            Assert.Equal("en", Taal.Resolve("fr-FR", "en-GB"));
            Assert.Equal("nl", Taal.Resolve(null, "klingon"));
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Assert.Null(Taal.ReadPreset(folder));
            // The preset starts with a BOM, a comment line and a blank line, which ReadPreset
            // skips. It takes the first value, trimmed and mapped from a language name, so the
            // later "de" is ignored.
            File.WriteAllText(Path.Combine(folder, Taal.PresetFileName), "\uFEFF# taal\n\n english \nde\n");
            Assert.Equal("en", Taal.ReadPreset(folder));
            try
            {
                // With no language in the settings, Initialize takes the preset and sets
                // Taal.Current to it.
                Assert.Equal("en", Taal.Initialize(new ConnectSettings(), folder));
                Assert.Equal("en", Taal.Current);
                // Refresh returns whether the language changed: the same outcome gives false,
                // while a setting of "de" gives true and switches Current.
                Assert.False(Taal.Refresh(new ConnectSettings(), folder));
                Assert.True(Taal.Refresh(new ConnectSettings { Language = "de" }, folder));
                Assert.Equal("de", Taal.Current);
            }
            finally { Taal.Set("nl"); }
        }

        [Fact]
        public void IfcConfigReaderReadsJsonAndMapsAndDropsDoubles()
        {
            // Name is trimmed, GetBool reads keys without regard to case, and ClassificationName
            // comes from the nested ClassificationSettings object.
            var json = IfcConfigReader.FromJson("{\"Name\":\" Mijn IFC \",\"IFCVersion\":\"IFC4RV\",\"ExportBaseQuantities\":true," +
                                                "\"ClassificationSettings\":{\"ClassificationName\":\"NL-SfB\"},\"Extra\":null}");
            Assert.Equal("Mijn IFC", json.Name);
            Assert.True(json.GetBool("exportbasequantities"));
            Assert.Equal("NL-SfB", json.ClassificationName);
            // ExporterOptions leaves out Name, IFCVersion and any key whose value is null.
            Assert.DoesNotContain(json.ExporterOptions(), kv => kv.Key == "Name" || kv.Key == "IFCVersion" || kv.Key == "Extra");
            // A root that is not an object gives null, and so does an object holding only an
            // IFCVersion.
            Assert.Null(IfcConfigReader.FromJson("[1]"));
            Assert.Null(IfcConfigReader.FromJson("{\"IFCVersion\":\"x\"}"));
            var map = IfcConfigReader.FromMap(new[] { new KeyValuePair<string, string>("name", "mijn ifc") });
            // The map entry has the same name as the JSON one apart from case, so Distinct keeps
            // only the JSON one and skips the null.
            var distinct = IfcConfigReader.Distinct(new[] { map, json, null });
            Assert.Equal("json", Assert.Single(distinct).Source);
        }

        [Fact]
        public void FingerprintChangesWithEveryChoiceButNotWithGuidCase()
        {
            var state = new DocumentState { VersionGuid = "ABC", NumberOfSaves = 3 };
            // A null config and IfcConfigOption.Standard give the same 64-character value, and
            // VersionGuid is taken without regard to case. The view key, the IsModified flag and a
            // named config each change the result.
            var a = PublishFingerprint.Compute(state, "v", null, null);
            Assert.Equal(64, a.Length);
            Assert.Equal(a, PublishFingerprint.Compute(new DocumentState { VersionGuid = "abc", NumberOfSaves = 3 }, "v", IfcConfigOption.Standard(), null));
            Assert.NotEqual(a, PublishFingerprint.Compute(state, "w", null, null));
            Assert.NotEqual(a, PublishFingerprint.Compute(new DocumentState { VersionGuid = "abc", NumberOfSaves = 3, IsModified = true }, "v", null, null));
            Assert.NotEqual(a, PublishFingerprint.Compute(state, "v", IfcConfigReader.FromJson("{\"Name\":\"x\"}"), null));
            // Without a VersionGuid, Compute returns null.
            Assert.Null(PublishFingerprint.Compute(new DocumentState(), "v", null, null));
        }

        [Fact]
        public void PickDefaultPrefersRememberedThenHintThenActiveThenWholeModel()
        {
            var whole = ExportViewOption.WholeModel();
            var a = new ExportViewOption { Key = "a", Name = "Werk" };
            var ifc = new ExportViewOption { Key = "b", Name = "Export IFC" };
            var views = new List<ExportViewOption> { whole, a, ifc };
            // A remembered ViewName matches without regard to case and wins over every other rule.
            Assert.Same(a, ExportChoices.PickDefault(views, new ModelPrefs { ViewName = "WERK" }, null).Option);
            // The remembered key is missing from the list, so the view named with IFC is chosen
            // ahead of the active view "a". The reason names that word.
            var hint = ExportChoices.PickDefault(views, new ModelPrefs { ViewKey = "weg" }, "a");
            Assert.Same(ifc, hint.Option);
            Assert.Equal(Tx.F("view.reasonName", "IFC"), hint.Reason);
            // With no IFC view, the active view key decides. With no active view either, the
            // whole-model option comes back without a reason.
            Assert.Same(a, ExportChoices.PickDefault(new List<ExportViewOption> { whole, a }, null, "a").Option);
            var none = ExportChoices.PickDefault(new List<ExportViewOption> { whole, a }, null, null);
            Assert.Same(whole, none.Option);
            Assert.Null(none.Reason);
        }

        [Fact]
        public void ElementCheckWarnsBelowSeventyPercentOnly()
        {
            // The threshold is 70 percent of the previous count: 700 of 1000 is not a big drop,
            // 699 is. Without a previous count there is never a big drop.
            Assert.False(ElementCheck.IsBigDrop(700, 1000));
            Assert.True(ElementCheck.IsBigDrop(699, 1000));
            Assert.False(ElementCheck.IsBigDrop(0, null));
            // 900 of 1000 stays above the threshold, so there is no warning.
            Assert.Null(ElementCheck.DropWarning(900, 1000, "*"));
            // 250 of 1000 is a 75 percent drop. The counts are formatted through N, and the view
            // key "*" is described as the whole model.
            Assert.Equal(Tx.F("drop.warning", 75, ElementCheck.N(250), ElementCheck.N(1000), Tx.F("drop.fromView", Tx.T("view.wholeModelLower"))),
                ElementCheck.DropWarning(250, 1000, "*"));
            // With a previous count of 0, the text holds only the current count, with no
            // comparison.
            Assert.Equal(ElementCheck.Elements(5), ElementCheck.CountText(5, 0));
        }

        [Fact]
        public void LevelNamesFindClashesThroughTheIfcName()
        {
            // Names are compared trimmed and without regard to case, and a level's IfcName takes
            // the place of its Name. Blank names and null entries are skipped.
            var clashes = LevelNames.Clashes(new[]
            {
                new LevelInfo { Name = "00 BG" }, new LevelInfo { Name = "00 bg" },
                new LevelInfo { Name = "01", IfcName = "Dak" }, new LevelInfo { Name = "02", IfcName = " dak " }, new LevelInfo { Name = "dak" },
                new LevelInfo { Name = " " }, null,
            });
            // There are two groups. One is Dak, reached through the IfcName of 01 and 02 and the
            // plain name dak; the other is the two spellings of 00 BG. The group found through the
            // parameter comes first, keeps its levels in input order and keeps the first IfcName
            // as written.
            Assert.Equal(2, clashes.Count);
            Assert.Equal("Dak", clashes[0].IfcName);
            Assert.True(clashes[0].ViaParameter);
            Assert.Equal(new[] { "01", "02", "dak" }, clashes[0].Levels);
            Assert.False(clashes[1].ViaParameter);
            // Warning mentions the parameter when any group came through it, and returns null for
            // an empty list.
            Assert.Contains(Tx.T("levels.viaParameter"), LevelNames.Warning(clashes));
            Assert.Null(LevelNames.Warning(new List<LevelNameClash>()));
        }

        [Fact]
        public void PublishGateDecidesUnchangedBeforeBlocked()
        {
            // This response is both unchanged and blocked, so the order of the rules can be seen.
            var both = new PublishCheckResponse { Unchanged = new UnchangedInfo(), Coordinates = new CoordinateCheck { Blocked = true } };
            // No response means go, and unchanged is decided before blocked. A block passes only
            // when an override is asked for and the reason is not blank.
            Assert.Equal(PublishGateResult.Go, PublishGate.Decide(null, false, null));
            Assert.Equal(PublishGateResult.Unchanged, PublishGate.Decide(both, false, "reden"));
            Assert.Equal(PublishGateResult.Blocked, PublishGate.Decide(both, true, "  "));
            Assert.Equal(PublishGateResult.Go, PublishGate.Decide(both, true, "reden"));
        }

        [Fact]
        public void StepTimesAddUpPerStepAndClamp()
        {
            // A fixed UTC start, plus a clock function the test advances itself, makes every
            // duration exact.
            var now = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var times = new PublishStepTimes(() => now);
            // Before any step, the snapshot holds a single zero.
            Assert.Equal(new[] { 0d }, times.Snapshot());
            // Enter returns the step being left, which is 0 at first.
            Assert.Equal(0, times.Enter(1));
            now = now.AddSeconds(10);
            // Step 7 lies past the last step, and its time is counted as step 4.
            Assert.Equal(1, times.Enter(7));
            now = now.AddSeconds(2.46);
            // Step 1 got 10 s and the clamped step got 2.46 s. The snapshot rounds to one decimal
            // (2.5), while Text shows whole seconds (2).
            Assert.Equal(new[] { 10d, 0, 0, 2.5 }, times.Snapshot());
            Assert.Equal("exporteren 10 s, inpakken 0 s, uploaden 0 s, verwerken 2 s", times.Text());
        }

        [Fact]
        public async Task ClientMapsStatusTimeOutAndProxyFailures()
        {
            // The port is never contacted, because FuncHandler answers every request.
            PeldeFenClient With(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> answer) =>
                new PeldeFenClient("http://127.0.0.1:1", "viq_test", new FuncHandler(answer));

            // A 409 is an API error that is not transient. Received is read from the number after
            // the colon in the detail, so 1024 and not the offset 5.
            var api = await Assert.ThrowsAsync<PeldeFenApiException>(() => With((r, ct) => Task.FromResult(
                new HttpResponseMessage(HttpStatusCode.Conflict) { Content = new StringContent("{\"detail\":\"offset 5 klopt niet; ontvangen: 1024\"}") })).GetMeAsync());
            Assert.Equal(409, api.StatusCode);
            Assert.Equal(1024, api.Received);
            Assert.False(api.IsTransient);

            // A 502 counts as transient, and a body that is not JSON leaves Detail null.
            var busy = await Assert.ThrowsAsync<PeldeFenApiException>(() => With((r, ct) => Task.FromResult(
                new HttpResponseMessage(HttpStatusCode.BadGateway) { Content = new StringContent("<html>") })).GetMeAsync());
            Assert.True(busy.IsTransient);
            Assert.Null(busy.Detail);

            // The handler only ends when it is cancelled. When the client's own Timeout runs out,
            // this becomes a connection error with the timeout text.
            var slow = With(async (r, ct) => { await Task.Delay(Timeout.Infinite, ct); return null; });
            slow.Timeout = TimeSpan.FromMilliseconds(50);
            Assert.Equal(Tx.T("client.timeout"), (await Assert.ThrowsAsync<PeldeFenConnectionException>(() => slow.GetMeAsync())).Message);
            // Cancellation through the caller's token is not turned into a timeout; it comes out
            // as an OperationCanceledException.
            using (var cts = new CancellationTokenSource(50))
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => With(async (r, ct) => { await Task.Delay(Timeout.Infinite, ct); return null; }).GetMeAsync(cts.Token));

            // Proxy authentication required becomes PeldeFenProxyException both as a 407 response
            // and as an HttpRequestException carrying that status. Any other request exception
            // becomes a connection error.
            await Assert.ThrowsAsync<PeldeFenProxyException>(() => With((r, ct) => Task.FromResult(
                new HttpResponseMessage(HttpStatusCode.ProxyAuthenticationRequired))).GetMeAsync());
            await Assert.ThrowsAsync<PeldeFenProxyException>(() => With((r, ct) =>
                throw new HttpRequestException("tunnel", null, HttpStatusCode.ProxyAuthenticationRequired)).GetMeAsync());
            await Assert.ThrowsAsync<PeldeFenConnectionException>(() => With((r, ct) => throw new HttpRequestException("weg")).GetMeAsync());
            // A 200 whose body is not JSON gives the unexpected-response text.
            Assert.Equal(Tx.T("client.unexpectedResponse"), (await Assert.ThrowsAsync<PeldeFenException>(() => With((r, ct) =>
                Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("geen json") })).GetMeAsync())).Message);
            // The constructor refuses a blank API key.
            Assert.Throws<PeldeFenException>(() => new PeldeFenClient("http://127.0.0.1:1", " "));
        }

        [Fact]
        public void ErrorsReadDetailAndShowFriendlyText()
        {
            // Only a string detail is taken. An array detail or a body that is not JSON gives
            // null.
            Assert.Equal("weg", Json.TryDetail("{\"detail\":\"weg\"}"));
            Assert.Null(Json.TryDetail("{\"detail\":[{\"loc\":1}]}"));
            Assert.Null(Json.TryDetail("Bad Gateway"));
            // For 413, the limit 500 is read from the detail and put into the message.
            var tooLarge = new PeldeFenApiException(413, "maximaal 500 MB");
            Assert.StartsWith(Tx.F("api.tooLargeLimit", 500L), tooLarge.Message);
            // An API exception is shown with its own message. Any other exception gets the
            // unexpected-error text around its message, and Details also lists the inner
            // exception, here with its HTTP status.
            Assert.Equal(tooLarge.Message, FriendlyError.Message(tooLarge));
            var other = new InvalidOperationException("kapot", tooLarge);
            Assert.Equal(Tx.F("error.unexpected", "kapot"), FriendlyError.Message(other));
            Assert.Contains("HTTP 413", FriendlyError.Details(other));
        }

        [Fact]
        public void DisciplinesMapEveryLanguageToOneValue()
        {
            // The German name, upper-cased and padded, maps back to the canonical value. An
            // unknown discipline is kept trimmed and displayed unchanged, and blank input gives
            // null.
            Assert.Equal("constructie", Disciplines.ToCanonical(" " + Tx.Get("de", "discipline.constructie").ToUpperInvariant() + " "));
            Assert.Equal("Akoestiek", Disciplines.ToCanonical(" Akoestiek "));
            Assert.Null(Disciplines.ToCanonical(" "));
            Assert.Equal("Akoestiek", Disciplines.Display("Akoestiek"));
            // DisplayName adds the translated discipline in brackets after the name.
            Assert.Equal("Gevel (" + Tx.T("discipline.architectuur") + ")", new ModelInfo { Name = "Gevel", Discipline = "architectuur" }.DisplayName);
        }

        [Fact]
        public void IdentityKeepsAutodeskUnknownUntilReportedAndHeadersSafe()
        {
            // Null means nothing was reported, so there is neither a value nor a notice.
            ClientIdentity.SetAutodesk(null, null);
            Assert.Null(ClientIdentity.Autodesk);
            Assert.Null(ClientIdentity.AutodeskNotice);
            // A reported false gives the signed-out notice.
            ClientIdentity.SetAutodesk(false, null);
            Assert.Equal(Tx.T("identity.autodeskSignedOut"), ClientIdentity.AutodeskNotice);
            // The name is made fit for a header: the accent and the line break are removed. A
            // blank value gives no header at all.
            ClientIdentity.SetAutodesk(true, "José\r\n");
            Assert.Equal("Jose", ClientIdentity.Autodesk);
            Assert.Null(ClientIdentity.Header("  "));
        }
    }
}
