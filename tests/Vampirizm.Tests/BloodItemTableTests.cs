/*
 * Checks BloodItemTable.Parse on a "name:amount" list: its separators and trimming,
 * culture-independent numbers, capping of large amounts, reporting of bad entries, and what
 * happens with duplicates. Errors are collected in an optional list, and null input gives an empty
 * table.
 */
using System.Collections.Generic;
using System.Globalization;
using Vampirizm.Feeding;
using Xunit;

namespace Vampirizm.Tests
{
    public class BloodItemTableTests
    {
        [Fact]
        public void ParseReadsTrimmedEntriesWithExponentsAndCapsAmounts()
        {
            var errors = new List<string>();
            // Commas, semicolons, LF and CRLF all separate entries, and blank entries are skipped.
            // Keys are case-sensitive, so "Boar" and "boar" are two of the five entries.
            var table = BloodItemTable.Parse(" Deer : 1.5 ,Neck:1e2;Boar:20000\nTroll:3\r\nboar:4, ;  ", errors);
            Assert.Empty(errors);
            Assert.Equal(5, table.Count);
            Assert.Equal(1.5f, table["Deer"]);
            Assert.Equal(100f, table["Neck"]);
            // 20000 is over the limit, so it is stored as MaxAmount.
            Assert.Equal(BloodItemTable.MaxAmount, table["Boar"]);
            Assert.Equal(3f, table["Troll"]);
            Assert.Equal(4f, table["boar"]);
            Assert.Empty(BloodItemTable.Parse(null));
        }

        [Fact]
        public void ParseUsesTheInvariantCultureForAmounts()
        {
            var culture = CultureInfo.CurrentCulture;
            try
            {
                // German formatting uses a comma as the decimal mark, yet "1.5" still parses as
                // 1.5.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                Assert.Equal(1.5f, BloodItemTable.Parse("Deer:1.5")["Deer"]);
            }
            finally { CultureInfo.CurrentCulture = culture; }
        }

        [Fact]
        public void ParseReportsAndSkipsInvalidEntries()
        {
            // Each bad entry is reported exactly as written and in input order. "1e39" is beyond
            // float's range, and zero, negative and non-finite amounts are rejected.
            var bad = new[] { "A:1:2", ":5", "Bad Id:3", "NoColon", "X:", "X:abc", "X:0", "X:-1", "X:NaN", "X:Infinity", "X:1e39" };
            var errors = new List<string>();
            var table = BloodItemTable.Parse(string.Join(";", bad), errors);
            Assert.Empty(table);
            Assert.Equal(bad, errors);
        }

        [Fact]
        public void ALaterValidDuplicateIsReportedAndReplacesButAnInvalidOneDoesNot()
        {
            var errors = new List<string>();
            // The invalid -1 leaves 5 in place. The valid 7 replaces it, and the duplicate is
            // still reported.
            var table = BloodItemTable.Parse("Boar:5,Boar:-1,Boar:7", errors);
            Assert.Equal(7f, table["Boar"]);
            Assert.Equal(new[] { "Boar:-1", "Boar:7" }, errors);
        }
    }
}
