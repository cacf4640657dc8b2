/*
 * Checks the text tables: the real translation in each language, culture formatting of counts, and
 * that every key the source reads exists in every language with the same placeholders as in Dutch.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace PeldeFen.Connect.Core.Tests
{
    public class TextsTests
    {
        [Fact]
        public void TxGivesTheRealTextOfEachLanguage()
        {
            Assert.Equal("Publiceren", Tx.Get("nl", "ribbon.publish"));
            Assert.Equal("Publish", Tx.Get("en", "ribbon.publish"));
            Assert.Equal("Veröffentlichen", Tx.Get("de", "ribbon.publish"));
            try
            {
                Taal.Set("de");
                // Under German, the thousands separator is a dot.
                Assert.Equal("1.234 Elemente (letztes Mal 2.000)", ElementCheck.CountText(1234, 2000));
            }
            finally { Taal.Set("nl"); }
        }

        [Fact]
        public void EveryLanguageHoldsEveryKeyTheCodeReadsWithTheSamePlaceholders()
        {
            // Walks up from the test output folder to the folder that holds the solution file.
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "PeldeFenConnect.sln"))) root = Path.GetDirectoryName(root);
            // Each Tx.T or Tx.F call is read up to the next semicolon, and every quoted key shaped
            // like section.name inside it is collected. Discipline keys, made from
            // Disciplines.Canonical, are added to that set.
            var calls = new Regex(@"Tx\.[TF]\(([^;]*)");
            var read = new[] { "PeldeFenConnectCore", "PeldeFenConnectRevit" }
                .SelectMany(d => Directory.GetFiles(Path.Combine(root, d), "*.cs", SearchOption.AllDirectories))
                .SelectMany(f => calls.Matches(File.ReadAllText(f)).Cast<Match>())
                .SelectMany(m => Regex.Matches(m.Groups[1].Value, "\"([a-z]+\\.[A-Za-z0-9]+)\"").Cast<Match>().Select(k => k.Groups[1].Value))
                .Concat(Disciplines.Canonical.Select(c => "discipline." + c))
                .ToHashSet();
            // A known key must be found, so a scan that matches nothing cannot pass.
            Assert.Contains("publish.step4Status", read);

            // Gives the placeholders of a text as a sorted list of distinct {n} tokens, so their
            // order and repetition do not count.
            string Placeholders(string text) => string.Join(",", Regex.Matches(text, @"\{\d+\}").Select(m => m.Value).Distinct().OrderBy(p => p));
            var nl = Tx.Table("nl");
            foreach (var lang in Taal.Supported)
            {
                var table = Tx.Table(lang);
                // Dutch is the reference: every language must hold every key read, the same key
                // set and the same placeholders for each key.
                Assert.Equal(new string[0], read.Where(k => !table.ContainsKey(k)).ToArray());
                Assert.Equal(nl.Keys.OrderBy(k => k), table.Keys.OrderBy(k => k));
                Assert.Equal(new string[0], nl.Keys.Where(k => Placeholders(nl[k]) != Placeholders(table[k])).ToArray());
            }
        }
    }
}
