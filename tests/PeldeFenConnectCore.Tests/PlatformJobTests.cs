/*
 * Integration tests that start the platform server in-process on a free local port and drive the
 * real client, upload and publish code against it. PlatformHost wraps the built WebApplication and
 * exposes its address and its Platform service, so a test can inspect what the server recorded.
 * FailingPuts sits between client and network and breaks chunk uploads after a set count. WriteIfc
 * writes a small IFC file whose size is set by a number of filler comment lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using PeldeFenServer;
using Xunit;

namespace PeldeFen.Connect.Core.Tests
{
    /// <summary>The platform stand-in, started in-process through the code of its Main.</summary>
    internal sealed class PlatformHost : IAsyncDisposable
    {
        private WebApplication _app;
        public string Url { get; private set; }
        public Platform Platform => _app.Services.GetRequiredService<Platform>();

        public static async Task<PlatformHost> StartAsync(params string[] args)
        {
            // Port 0 lets the system pick a free port, and the 1048576-byte chunk size keeps
            // multi-chunk files small. The test's own arguments follow these defaults.
            var app = PlatformServer.Build(new[] { "--urls", "http://127.0.0.1:0", "--chunkSize", "1048576" }.Concat(args).ToArray());
            await app.StartAsync();
            // The real address, with the chosen port, is known only after StartAsync.
            return new PlatformHost { _app = app, Url = app.Urls.First() };
        }

        public async ValueTask DisposeAsync() => await _app.DisposeAsync();
    }

    /// <summary>Passes requests to the real handler, and fails the connection of every PUT after the first few.</summary>
    internal sealed class FailingPuts : DelegatingHandler
    {
        /// <summary>
        /// Counts every PUT sent through this handler, including ones a test sends directly, and is
        /// updated atomically.
        /// </summary>
        private int _puts;
        public int FailAfter { get; set; } = int.MaxValue;
        public FailingPuts() : base(new HttpClientHandler()) { }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The PUT is counted before the check, so with FailAfter 3 the first three PUTs pass
            // and every later one fails without reaching the server.
            if (request.Method == HttpMethod.Put && Interlocked.Increment(ref _puts) > FailAfter)
                throw new HttpRequestException("verbinding verbroken");
            return base.SendAsync(request, ct);
        }
    }

    public class PlatformJobTests
    {
        /// <summary>
        /// The check does not block these coordinates for p1. The blocked-coordinates test moves
        /// EastWest by 500.
        /// </summary>
        private static readonly ProjectCoordinates Kantoor = new ProjectCoordinates { Angle = 12.5, EastWest = 155000, NorthSouth = 463000 };

        private static string WriteIfc(int fillerLines = 0, string name = "Toren.ifc")
        {
            // A new temp subfolder for each file keeps files with the same name from clashing.
            var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
            var sb = new StringBuilder("ISO-10303-21;\nHEADER;FILE_DESCRIPTION(('ViewDefinition [ReferenceView]'),'2;1');ENDSEC;\nDATA;\n");
            sb.Append("#1=IFCBUILDINGSTOREY('0001',$,'00 Begane grond',$,$,$,$,$,.ELEMENT.,0.);\n");
            // Each filler line is 42 bytes, so 90,000 lines give about 3.78 MB and 40,000 lines
            // about 1.68 MB.
            for (int i = 0; i < fillerLines; i++) sb.Append("/* regel ").Append(i.ToString("D12")).Append(" van de opvulling */\n");
            File.WriteAllText(path, sb.Append("ENDSEC;\nEND-ISO-10303-21;\n").ToString());
            return path;
        }

        [Fact]
        public async Task ConnectGivesUserProjectsAndModels()
        {
            await using var host = await PlatformHost.StartAsync();
            using var client = new PeldeFenClient(host.Url, "viq_bram_editor");
            Assert.Equal("Bram Jansen", (await client.GetMeAsync()).Name);
            var projects = await client.GetProjectsAsync();
            // Of three projects, only p1 and p2 may be published with this key.
            Assert.Equal(new[] { "p1", "p2" }, projects.Where(p => p.CanPublish).Select(p => p.Id));
            Assert.Equal(3, projects.Count);
            var project = await client.GetProjectAsync("p1");
            Assert.Equal("Kantoor Noord", project.Name);
            Assert.Empty(project.Models);

            // An unknown key gets a 401, and its message is built the same way as for a locally
            // made 401 carrying the server's detail.
            using var wrong = new PeldeFenClient(host.Url, "viq_onbekend");
            var refused = await Assert.ThrowsAsync<PeldeFenApiException>(() => wrong.GetMeAsync());
            Assert.Equal(401, refused.StatusCode);
            Assert.Equal(new PeldeFenApiException(401, "Onbekende API-sleutel.").Message, refused.Message);
        }

        [Fact]
        public async Task PublishRunsFromCheckToProcessedAndAgainIsUnchanged()
        {
            await using var host = await PlatformHost.StartAsync();
            using var client = new PeldeFenClient(host.Url, "viq_bram_editor");
            var ifc = WriteIfc();
            // The fingerprint from a fresh VersionGuid is what lets the server recognise the same
            // model state on a second publish.
            var fingerprint = PublishFingerprint.Compute(new DocumentState { VersionGuid = Guid.NewGuid().ToString(), NumberOfSaves = 4 }, "*", null, null);
            var meta = new PublishMeta { Name = "Toren", Discipline = "architectuur", Fingerprint = fingerprint, Coordinates = Kantoor };

            // On the first check the coordinates match and there is no earlier version, so the
            // gate says go.
            var check = await PublishGate.AskAsync(client, "p1", meta, CancellationToken.None);
            Assert.False(check.Coordinates.Blocked);
            Assert.Equal(PublishGateResult.Go, PublishGate.Decide(check, false, null));

            // The run signal reports each step to the server. Here steps 1 to 4 are called around
            // export, packing, upload and processing.
            var run = new PublishRunSignal((r, ct) => client.SendPublishSignalAsync("p1", r, ct), null, meta.Name);
            run.Start(1);
            run.Step(2);
            var zip = IfcZip.Pack(ifc, null, CancellationToken.None);
            run.Step(3);
            var uploader = new Uploader(client, new UploadOptions { PollInterval = TimeSpan.FromMilliseconds(10) });
            // This server accepts ifczip, so the zip is chosen over the plain IFC.
            var state = await uploader.StartPreferZipAsync("p1", zip, ifc, meta, CancellationToken.None);
            Assert.Equal(zip, state.FilePath);
            var sent = new List<long>();
            // Because SyncProgress reports inline, the list is complete when SendAsync returns,
            // and its last value is the full size.
            await uploader.SendAsync(state, new SyncProgress<UploadProgress>(p => sent.Add(p.Sent)), CancellationToken.None);
            Assert.Equal(state.Size, sent.Last());
            var complete = await uploader.CompleteAsync(state, CancellationToken.None);
            Assert.False(complete.Unchanged);
            Assert.Equal(1, complete.Version.Number);
            Assert.Equal("Toren (" + Disciplines.Display("architectuur") + ")", complete.Model.DisplayName);

            run.SetModel(complete.Model.Id, complete.Model.Name);
            run.Step(4);
            var statuses = new List<string>();
            // Processing is polled every 10 ms until done, and each distinct status is reported
            // once.
            var done = await uploader.WaitForProcessingAsync(complete.Version.Id, new SyncProgress<VersionInfo>(v => statuses.Add(v.Status)), CancellationToken.None);
            Assert.Equal("klaar", done.Status);
            Assert.Null(done.ContentWarning);
            Assert.Equal(new[] { "wachten", "klaar" }, statuses);
            await run.Finish("klaar");

            // The server holds one signal list for this run. Its last entry carries the outcome,
            // the final step, the model id and one duration per step.
            var last = host.Platform.Signals.Values.Single().Last();
            Assert.Equal(("klaar", 4, complete.Model.Id), (last.Outcome, last.Step, last.ModelId));
            Assert.Equal(4, last.StepSeconds.Length);
            Assert.Contains("Publicatie klaar", File.ReadAllText(ConnectLog.DefaultPath));

            // With the model id and the same fingerprint, the second check reports the model
            // unchanged at version 1, and no new version is made.
            meta.ModelId = complete.Model.Id;
            var again = await PublishGate.AskAsync(client, "p1", meta, CancellationToken.None);
            Assert.Equal(PublishGateResult.Unchanged, PublishGate.Decide(again, false, null));
            Assert.Equal(1, again.Unchanged.Number);
            Assert.Equal(1, (await client.GetProjectAsync("p1")).Models.Single().Latest.Number);
        }

        [Fact]
        public async Task RefusedZipSendsThePlainIfc()
        {
            // This flag makes the server refuse ifczip, so StartPreferZipAsync falls back to the
            // plain IFC and gives one notice.
            await using var host = await PlatformHost.StartAsync("--refuseIfczip=true");
            using var client = new PeldeFenClient(host.Url, "viq_anne_admin");
            var ifc = WriteIfc();
            var notices = new List<string>();
            var uploader = new Uploader(client, new UploadOptions { OnNotice = notices.Add });
            var state = await uploader.StartPreferZipAsync("p2", IfcZip.Pack(ifc, null, CancellationToken.None), ifc, new PublishMeta { Name = "Brug" }, CancellationToken.None);
            Assert.Equal(ifc, state.FilePath);
            Assert.Equal(new[] { Tx.T("upload.noIfczip") }, notices);
        }

        [Fact]
        public async Task ConflictRealignsAndInterruptedUploadResumesWherePlatformStopped()
        {
            await using var host = await PlatformHost.StartAsync();
            var handler = new FailingPuts();
            using var client = new PeldeFenClient(host.Url, "viq_anne_admin", handler);
            var ifc = WriteIfc(90_000);
            var notices = new List<string>();
            // The retry delay returns at once, so failures are retried without waiting.
            var uploader = new Uploader(client, new UploadOptions { MaxRetries = 2, Delay = (t, ct) => Task.CompletedTask, OnNotice = notices.Add });
            var state = await uploader.StartAsync("p2", ifc, new PublishMeta { Name = "Brug" }, CancellationToken.None);
            // At more than three chunks, there are enough PUTs for the failure to land in the
            // middle of the upload.
            Assert.True(state.Size > 3 * state.ChunkSize);

            // Het platform heeft de eerste chunk al, de toestand nog niet: de 409 zet hem recht.
            var first = File.ReadAllBytes(ifc).Take((int)state.ChunkSize).ToArray();
            // This direct PUT of chunk 0 is PUT number 1. The upload's own PUT of chunk 0 then
            // gets a 409, which moves the state to the server's offset.
            await client.PutChunkAsync(state.UploadId, 0, first, first.Length, null, CancellationToken.None);
            // From here on, PUT 2 (the 409) and PUT 3 (chunk 1) pass, and chunk 2 fails on every
            // try until the retries run out.
            handler.FailAfter = 3;
            var interrupted = await Assert.ThrowsAsync<UploadInterruptedException>(() => uploader.SendAsync(state, null, CancellationToken.None));
            Assert.Same(state, interrupted.State);
            // Confirmed covers chunks 0 and 1, and the exception carries the same state object,
            // ready to resume.
            Assert.Equal(2 * state.ChunkSize, state.Confirmed);
            Assert.Equal(2, notices.Count);

            handler.FailAfter = int.MaxValue;
            // SendAsync continues from Confirmed, and completing yields the first version.
            await uploader.SendAsync(interrupted.State, null, CancellationToken.None);
            var complete = await uploader.CompleteAsync(state, CancellationToken.None);
            Assert.Equal(1, complete.Version.Number);
        }

        [Fact]
        public async Task BlockedCoordinatesNeedAnAdminsReasonAndTooLargeIsRefusedBeforeUpload()
        {
            await using var host = await PlatformHost.StartAsync();
            // EastWest is 500 more than the project coordinates, which the check blocks.
            var moved = new PublishMeta { Name = "Verschoven", Coordinates = new ProjectCoordinates { Angle = 12.5, EastWest = 155500, NorthSouth = 463000 } };
            using var editor = new PeldeFenClient(host.Url, "viq_bram_editor");
            var check = await PublishGate.AskAsync(editor, "p1", moved, CancellationToken.None);
            // The editor may not override, so the gate stays blocked.
            Assert.False(check.Coordinates.CanOverride);
            Assert.Equal(PublishGateResult.Blocked, PublishGate.Decide(check, false, null));

            using var admin = new PeldeFenClient(host.Url, "viq_anne_admin");
            check = await PublishGate.AskAsync(admin, "p1", moved, CancellationToken.None);
            Assert.True(check.Coordinates.CanOverride);
            // The admin may override with a reason, and the reason goes into the upload through
            // CoordinateOverride.
            Assert.Equal(PublishGateResult.Go, PublishGate.Decide(check, true, "Nieuw stelsel"));
            moved.CoordinateOverride = "Nieuw stelsel";
            var done = await new Uploader(admin).UploadAsync("p1", WriteIfc(), moved, null, CancellationToken.None);
            Assert.Equal(1, done.Version.Number);

            using var small = new PeldeFenClient(host.Url, "viq_chris_klein");
            // The limit comes from the account data. A file over it is refused by StartAsync,
            // before SendAsync, with the message from TooLargeMessage.
            var limit = (await small.GetMeAsync()).MaxUploadBytes;
            var big = WriteIfc(40_000);
            var tooLarge = await Assert.ThrowsAsync<PeldeFenException>(() =>
                new Uploader(small, new UploadOptions { MaxFileBytes = limit }).StartAsync("p1", big, new PublishMeta(), CancellationToken.None));
            Assert.Equal(Uploader.TooLargeMessage(new FileInfo(big).Length, limit), tooLarge.Message);
        }
    }
}
