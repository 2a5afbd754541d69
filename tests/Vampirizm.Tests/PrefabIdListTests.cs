/*
 * Checks how PrefabIdList.Parse turns free text into a set of prefab ids, collecting any problems
 * in the list it is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vampirizm.Core;
using Xunit;

namespace Vampirizm.Tests
{
    public class PrefabIdListTests
    {
        [Fact]
        public void ParseSplitsOnEverySeparatorAndTrims()
        {
            var errors = new List<string>();
            // Comma, semicolon, LF and CRLF all separate entries. Blank and whitespace-only
            // entries vanish after trimming.
            var ids = PrefabIdList.Parse(" Boar ,Deer;Neck\nTroll\r\nWolf, ;  ", errors);
            Assert.Equal(new[] { "Boar", "Deer", "Neck", "Troll", "Wolf" }, ids.OrderBy(x => x, StringComparer.Ordinal));
            Assert.Empty(errors);
            Assert.Empty(PrefabIdList.Parse(null));
        }

        [Fact]
        public void ParseReportsBadAndDuplicateIdsButKeepsCaseDistinctOnes()
        {
            var errors = new List<string>();
            var ids = PrefabIdList.Parse("Boar,Bad Id,Deer:5,boar,Boar", errors);
            Assert.Equal(new[] { "Boar", "boar" }, ids.OrderBy(x => x, StringComparer.Ordinal));
            // Ids with a space or a colon are reported, in input order. A second Boar is reported
            // as a repeat, while boar, which differs only in case, is kept.
            Assert.Equal(new[] { "Bad Id", "Deer:5", "Boar" }, errors);
        }
    }
}
