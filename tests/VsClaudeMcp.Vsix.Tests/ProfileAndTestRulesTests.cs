/*
 * Unit tests fix the rules of the speedscope reader, the profile answer, the before/after
 * comparison, the test filter clause builder and the TRX reader, each fed hand-built input with no
 * shared state. Profiles come from Speedscope.Profile, which gives every method exactly its stated
 * self time, so the expected rankings and percentages can be read straight off the numbers passed
 * in.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace VsClaudeMcp.Vsix.Tests
{
    public class ProfileRulesTests
    {
        [Fact]
        public void SpeedscopeProfile_RanksSelfTime_AndSaysWhyItCannotRead()
        {
            // Self times of 600, 300 and 100 ms within a 1000 ms wall clock must come back ranked
            // by self time, with only the CoreLib frame flagged as framework.
            var reading = SpeedscopeProfile.Read(Speedscope.Profile(1000, ("App!Work.Slow", 600), ("System.Private.CoreLib!Gc", 300), ("App!Work.Fast", 100)));
            Assert.Null(reading.Error);
            Assert.Equal(1000, reading.WallMs);
            Assert.Equal(new[] { "App!Work.Slow", "System.Private.CoreLib!Gc", "App!Work.Fast" }, reading.Methods.Select(m => m.Display));
            Assert.True(reading.Methods[1].IsFramework);
            Assert.Equal("App!Work.Slow", reading.TopOwnCode.Display);

            // Malformed JSON and a document with no frames each come back as an Error on the
            // reading rather than as an exception.
            Assert.Contains("could not be parsed", SpeedscopeProfile.Read("{not json").Error);
            Assert.Contains("no frames", SpeedscopeProfile.Read("{}").Error);
        }

        [Fact]
        public void RunProfileAnswer_LeavesFrameworkOut_AndNamesTheHeaviestOwnMethod()
        {
            // The framework frame takes 700 of the 1000 ms, so with framework left out only
            // App!Parse (200) and App!Load (100) count. The limit of 1 returns one row although
            // methodCount is 2. The percent is taken against wall time, 200 / 1000 = 20, not
            // against the own-code total, which would give 67.
            var reading = SpeedscopeProfile.Read(Speedscope.Profile(1000, ("System.Linq!Select", 700), ("App!Parse", 200), ("App!Load", 100)));
            var answer = JObject.Parse(ProfileTools.Describe(reading, "/tmp/p.speedscope.json", null, 1, false, 5));
            Assert.True((bool)answer["success"]);
            Assert.Equal(2, (int)answer["methodCount"]);
            Assert.Equal("App!Parse", (string)Assert.Single(answer["methods"])["method"]);
            Assert.Equal(JTokenType.Integer, answer["methods"][0]["percent"].Type);
            Assert.Equal(20, (int)answer["methods"][0]["percent"]);
            Assert.Contains("App!Parse at 20%", (string)answer["note"]);

            // With framework included, Select at 70% leads the list.
            var all = JObject.Parse(ProfileTools.Describe(reading, "p", null, 0, true, 5));
            Assert.Equal("System.Linq!Select", (string)all["methods"][0]["method"]);
            // An empty profile gives an answer with success false rather than throwing.
            Assert.False((bool)JObject.Parse(ProfileTools.Describe(SpeedscopeProfile.Read(""), "p", null, 5, false, 5))["success"]);
        }

        [Fact]
        public void ProfileComparison_DropsAColdFirstRun_AndGivesAVerdictBeyondTheScatter()
        {
            // Each run gives App!Work half its wall time, so only the wall clock differs between
            // runs.
            string Run(double wall) => Speedscope.Profile(wall, ("App!Work", wall / 2));
            // The first run on each side is about three times the others, the pattern the
            // comparison calls a cold first run.
            var before = new List<string> { Run(3000), Run(1000), Run(1010), Run(1005) };
            var after = new List<string> { Run(3100), Run(1500), Run(1510), Run(1505) };

            // Kept in, the 3000 and 3100 ms runs widen the scatter too far for a verdict, and the
            // verdict points the caller to skip_first.
            var cold = ProfileComparison.Compare(before, after);
            Assert.False(cold.WallClockIsConclusive);
            Assert.True(cold.FirstRunLooksCold);
            Assert.Contains("skip_first", cold.Verdict);

            // Without the first runs, the sides average 1005 and 1505 ms, a 500 ms gap far beyond
            // their 10 ms spread, so the wall clock is conclusive.
            var warm = ProfileComparison.Compare(before, after, discardFirst: true);
            Assert.True(warm.DiscardedFirst);
            Assert.Equal(3, warm.BeforeRuns);
            Assert.True(warm.WallClockIsConclusive);
            Assert.StartsWith("The after runs were 500ms slower", warm.Verdict);

            // An unreadable before profile leaves that side with no runs, which is reported as an
            // error.
            var unreadable = ProfileComparison.Compare(new List<string> { "garbage" }, after);
            Assert.Contains("before had 0", unreadable.Error);
        }
    }

    public class RunTestRulesTests
    {
        [Fact]
        public void Clause_TakesOneFilterClause_AndRefusesCompoundOnes()
        {
            // A bare name is trimmed and becomes a FullyQualifiedName contains clause, a ready
            // clause passes through unchanged, and an empty filter gives null.
            Assert.Equal("FullyQualifiedName~MyTests", TestTools.Clause(null, " MyTests "));
            Assert.Equal("TestCategory=Integration", TestTools.Clause("TestCategory=Integration", null));
            Assert.Null(TestTools.Clause("", null));
            // Clauses joined with & or |, a != clause, and a filter given together with a name are
            // all refused with ToolUnsupportedException.
            Assert.Throws<ToolUnsupportedException>(() => TestTools.Clause("A=1&B=2", null));
            Assert.Throws<ToolUnsupportedException>(() => TestTools.Clause("A=1|B=2", null));
            Assert.Throws<ToolUnsupportedException>(() => TestTools.Clause("Name!=X", null));
            Assert.Throws<ToolUnsupportedException>(() => TestTools.Clause("TestCategory=Slow", "MyTests"));
        }

        [Fact]
        public void ReadTrx_GivesQualifiedNamesOutcomesAndFailures()
        {
            // Adds has a bare testName while Divides already carries its class, yet every expected
            // name is Calc.Tests plus the method, qualified once.
            const string trx = @"<?xml version=""1.0"" encoding=""utf-8""?>
<TestRun xmlns=""http://microsoft.com/schemas/VisualStudio/TeamTest/2010"">
  <Results>
    <UnitTestResult testId=""1"" testName=""Adds"" outcome=""Passed"" duration=""00:00:00.0420000"" />
    <UnitTestResult testId=""2"" testName=""Calc.Tests.Divides"" outcome=""Failed"" duration=""00:00:01.5000000"">
      <Output><ErrorInfo><Message>Expected 2, got 3</Message><StackTrace>at Calc.Tests.Divides()</StackTrace></ErrorInfo></Output>
    </UnitTestResult>
    <UnitTestResult testId=""3"" testName=""Skips"" outcome=""NotExecuted"" duration=""00:00:00"" />
  </Results>
  <TestDefinitions>
    <UnitTest id=""1"" name=""Adds""><TestMethod className=""Calc.Tests"" name=""Adds"" /></UnitTest>
    <UnitTest id=""2"" name=""Divides""><TestMethod className=""Calc.Tests"" name=""Divides"" /></UnitTest>
    <UnitTest id=""3"" name=""Skips""><TestMethod className=""Calc.Tests"" name=""Skips"" /></UnitTest>
  </TestDefinitions>
</TestRun>";
            var rows = TestTools.ReadTrx(trx);
            Assert.Equal(new[] { "Calc.Tests.Adds", "Calc.Tests.Divides", "Calc.Tests.Skips" }, rows.Select(r => r.Name));
            // Outcomes come back in lower case, with NotExecuted reported as skipped.
            Assert.Equal(new[] { "passed", "failed", "skipped" }, rows.Select(r => r.Outcome));
            // The TRX duration 00:00:01.5 becomes 1500 ms.
            Assert.Equal(1500, rows[1].DurationMs);
            Assert.Equal("Expected 2, got 3", rows[1].Message);
            Assert.Equal("at Calc.Tests.Divides()", rows[1].StackTrace);
        }
    }
}
