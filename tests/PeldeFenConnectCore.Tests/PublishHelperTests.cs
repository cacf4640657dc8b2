/*
 * Tests for reading export progress text, learning and showing time estimates, packing an IFC into
 * an ifczip, and taking model names from paths. SyncProgress calls its callback inline, so every
 * value reported during a call is in place as soon as that call returns, unlike with Progress<T>,
 * which posts its reports.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Xunit;

namespace PeldeFen.Connect.Core.Tests
{
    public class PublishHelperTests
    {
        [Theory]
        [InlineData("Exporting elements 1,234 of 5,678", 1234, 5678)]
        [InlineData("Elementen exporteren: 1.234 van 5.678", 1234, 5678)]
        [InlineData("Elemente werden exportiert 1.234 von 5.678", 1234, 5678)]
        [InlineData("IFC 12/40", 12, 40)]
        public void ParseStatusReadsTheCountsOfEachLanguage(string text, int done, int total)
        {
            // The thousands separators of each language are read, and Percent is truncated: 1234
            // of 5678 gives 21, and 12 of 40 gives 30.
            var status = ExportEstimate.ParseStatus(text);
            Assert.Equal(done, status.Done);
            Assert.Equal(total, status.Total);
            Assert.Equal((int)(100L * done / total), status.Percent);
        }

        [Fact]
        public void ParseStatusGivesNullWithoutCountsOrTotal()
        {
            // Text without counts, a total of 0, or null text each give null.
            Assert.Null(ExportEstimate.ParseStatus("Gereed"));
            Assert.Null(ExportEstimate.ParseStatus("3 van 0"));
            Assert.Null(ExportEstimate.ParseStatus(null));
        }

        [Fact]
        public void LearnAveragesTheRateThatExpectedUses()
        {
            // The rate is seconds per 1000 elements: 2000 in 60 s gives 30. A new sample of 1000
            // in 10 s, which is 10, averages with it to 20. Zero elements leave the rate as it is.
            var rate = ExportEstimate.Learn(null, 2000, 60);
            Assert.Equal(30, rate);
            rate = ExportEstimate.Learn(rate, 1000, 10);
            Assert.Equal(20, rate);
            Assert.Equal(rate, ExportEstimate.Learn(rate, 0, 999));
            // Expected multiplies back, so 5000 elements at 20 gives 100 s. Zero elements or no
            // rate give null.
            Assert.Equal(TimeSpan.FromSeconds(100), ExportEstimate.Expected(5000, rate));
            Assert.Null(ExportEstimate.Expected(0, rate));
            Assert.Null(ExportEstimate.Expected(5000, null));
            Assert.Equal(50, ExportEstimate.Percent(TimeSpan.FromSeconds(50), TimeSpan.FromSeconds(100)));
            // Once past the expected time, Remaining gives the longer-than-expected text.
            Assert.Equal(Tx.T("estimate.longer"), ExportEstimate.Remaining(TimeSpan.FromSeconds(101), TimeSpan.FromSeconds(100)));
            // Clock shows h:mm:ss, so 3665 s is 1:01:05, and Duration shows minutes and seconds.
            Assert.Equal("1:01:05", ExportEstimate.Clock(TimeSpan.FromSeconds(3665)));
            Assert.Equal("3 min 20 s", ExportEstimate.Duration(TimeSpan.FromSeconds(200)));
        }

        [Fact]
        public void PackThenUnpackGivesTheSameBytesAndCancelLeavesNoFile()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            var ifc = Path.Combine(dir, "Toren A.ifc");
            var bytes = new byte[300_000];
            // A fixed seed makes the bytes the same on every run.
            new Random(7).NextBytes(bytes);
            File.WriteAllBytes(ifc, bytes);
            long reported = 0;
            // The zip is written beside the IFC with the extension changed, and the last progress
            // value is the number of bytes read.
            var zip = IfcZip.Pack(ifc, new SyncProgress<long>(n => reported = n), CancellationToken.None);
            Assert.Equal(Path.Combine(dir, "Toren A.ifczip"), zip);
            Assert.Equal(bytes.Length, reported);
            using (var archive = ZipFile.OpenRead(zip))
            using (var copy = new MemoryStream())
            {
                archive.GetEntry("Toren A.ifc").Open().CopyTo(copy);
                Assert.Equal(bytes, copy.ToArray());
            }
            File.Delete(zip);
            // A token that is already cancelled makes Pack throw and leave no zip behind.
            Assert.Throws<OperationCanceledException>(() => IfcZip.Pack(ifc, null, new CancellationToken(true)));
            Assert.False(File.Exists(zip));
        }

        [Fact]
        public void ModelNamesTakeTheLastSegmentWithoutRvt()
        {
            // The last segment after / or \ is taken and .rvt is removed without regard to case. A
            // plain title is only trimmed, and a name that is only the extension gives null.
            Assert.Equal("Toren A", ModelNames.FromPath(@"\\server\projecten\Toren A.RVT"));
            Assert.Equal("Kantoor", ModelNames.FromPath("Autodesk Docs://Project 12/Kantoor.rvt"));
            Assert.Equal("Titel", ModelNames.FromPath(" Titel "));
            Assert.Null(ModelNames.FromPath("C:/map/.rvt"));
        }
    }

    /// <summary>Reports on the calling thread, unlike Progress&lt;T&gt;.</summary>
    internal sealed class SyncProgress<T> : IProgress<T>
    {
        private readonly Action<T> _report;
        public SyncProgress(Action<T> report) { _report = report; }
        public void Report(T value) => _report(value);
    }
}
