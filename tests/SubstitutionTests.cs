/*
 * Runs Substitute.getOutput over texts that mix $today$, nested slash functions and unknown $…$
 * names, under a given culture.
 */
using System;
using JalriNia.SubstitutionVar;
using Xunit;

namespace JalriNia.Tests
{
    public class SubstitutionTests
    {
        [Fact]
        public void ExpandsTodayAndNestedFunctionsInOneText()
        {
            string today = DateTime.Now.ToString("dd MMMM yyyy");
            // add(2,1) gives "Q3"; mid(report,1,3) gives "rep", which upper turns into "REP";
            // formatnumber under en-GB gives "1,234.50"; and $other$ passes through unchanged.
            string output = Substitute.getOutput("Q/add(2,1) $today$ /upper(/mid(report,1,3)) /formatnumber(1234.5,#,##0.00) $other$", "en-GB");
            Assert.StartsWith("Q3 " + today + " ", output);
            Assert.EndsWith(" REP 1,234.50 $other$", output);
        }

        [Fact]
        public void BareLanguageCodeFormatsInThatCulture()
        {
            // "fr" is taken as "fr-fr": a comma decimal and a space-like group separator.
            Assert.Matches(@"^1\s234,50$", Substitute.getOutput("/formatnumber(1234.5,#,##0.00)", "fr"));
        }
    }
}
