/*
 * Integration tests call the extension's tools by name through the registry, as the bridge and the
 * panel do, and check the JSON they answer. The Ide helper supplies the registry, a sample
 * workspace with Shop, Broken and view files, a temporary folder and an event journal.
 * RoslynJobsTests share one Ide through an xUnit class fixture and only read, preview or dry-run,
 * so the shared files stay as they were for the other tests. RegistryTests build their own Ide
 * because they write files, append events or inspect which tool groups registered. The line and
 * column numbers point into the sample files, so editing those files means updating them here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace VsClaudeMcp.Vsix.Tests
{
    /// <summary>The Roslyn jobs, called through the registry as the bridge and the panel call them.</summary>
    public class RoslynJobsTests : IClassFixture<RoslynJobsTests.Shared>
    {
        /// <summary>
        /// xUnit builds this once for the whole class and disposes it after the last test, so every
        /// test sees the same Ide.
        /// </summary>
        public sealed class Shared : IDisposable
        {
            internal readonly Ide Ide = new Ide();
            public void Dispose() => Ide.Dispose();
        }

        private readonly Ide _ide;
        public RoslynJobsTests(Shared shared) { _ide = shared.Ide; }

        [Fact]
        public void FindSymbol_FindsDeclarationsByName()
        {
            // The default match returns every symbol whose name contains the query, while match
            // exact narrows the result to one symbol.
            var answer = _ide.Call("find_symbol", new { query = "OrderRepository" });
            Assert.True((bool)answer["success"], answer.ToString());
            var names = answer["symbols"].Select(s => (string)s["name"]).ToList();
            Assert.Contains("IOrderRepository", names);
            Assert.Contains("SqlOrderRepository", names);
            Assert.Equal("IOrderRepository", _ide.Call("find_symbol", new { query = "IOrderRepository", match = "exact" })["symbols"].Single()["name"]);
        }

        [Fact]
        public void GetSymbolInfo_DescribesTheSymbolAtAPosition()
        {
            var answer = _ide.Call("get_symbol_info", new { file_path = _ide.ShopPath, line = 5, column = 18, include_members = true, member_limit = 1 });
            Assert.True((bool)answer["success"], answer.ToString());
            Assert.Equal("Order", (string)answer["name"]);
            Assert.Equal("class", (string)answer["kind"]);
            Assert.Equal(3, (int)answer["memberCount"]);
            Assert.True((bool)answer["membersTruncated"]);
            Assert.Equal("public int Id", (string)Assert.Single(answer["members"])["signature"]);
        }

        [Fact]
        public void FindRelatedSymbols_FindsImplementations()
        {
            // The interface has a single implementation, reported by its qualified display name.
            var answer = _ide.Call("find_related_symbols", new { relation = "implementations", symbol = "IOrderRepository" });
            Assert.True((bool)answer["success"], answer.ToString());
            var row = Assert.Single(answer["related"]);
            Assert.Equal("Shop.SqlOrderRepository", (string)row["display"]);
            Assert.Equal("implements", (string)row["relationship"]);
        }

        [Fact]
        public void GetSemanticContext_DescribesWhatTheMemberUses()
        {
            // This position lies inside Run; the call to Save is listed under the interface
            // member's signature.
            var answer = _ide.Call("get_semantic_context", new { file_path = _ide.ShopPath, line = 16, column = 30 });
            Assert.True((bool)answer["success"], answer.ToString());
            Assert.Equal("Run", (string)answer["enclosing"]["name"]);
            Assert.Contains("Shop.IOrderRepository", answer["types"].Select(t => (string)t["display"]));
            Assert.Contains("void IOrderRepository.Save(Order order)", answer["calls"].Select(c => (string)c["signature"]));
        }

        [Fact]
        public void FindReferences_ListsTheDeclarationAndEveryUse()
        {
            var answer = _ide.Call("find_references", new { file_path = _ide.ShopPath, line = 3, column = 48 });
            Assert.True((bool)answer["success"], answer.ToString());
            Assert.Equal("roslyn", (string)answer["source"]);
            var lines = answer["references"].Select(r => (int)r["line"]).ToList();
            Assert.Contains(3, lines);
            Assert.Contains(16, lines);
            Assert.Contains(answer["references"], r => (bool)r["isDeclaration"]);
        }

        [Fact]
        public void GetFileDiagnostics_ReportsTheFilesErrors_AndSendsViewsToTheViewCheck()
        {
            var answer = _ide.Call("get_file_diagnostics", new { file_path = _ide.BrokenPath });
            Assert.True((bool)answer["success"], answer.ToString());
            var error = Assert.Single(answer["diagnostics"]);
            Assert.Equal("CS0103", (string)error["id"]);
            Assert.Equal(8, (int)error["line"]);
            // The view is answered with success false and an explanation instead of a compile
            // result, because no Razor source generator is present.
            Assert.Equal(2, _ide.Call("get_file_diagnostics", new { file_path = _ide.BrokenPath, include_warnings = true })["diagnostics"].Count());

            // No Razor source generator here: the view is reported unchecked, never compiling.
            var view = _ide.Call("get_file_diagnostics", new { file_path = _ide.ViewPath });
            Assert.False((bool)view["success"]);
            Assert.EndsWith("was not checked: the project has no Razor source generator.", (string)view["error"]);
        }

        [Fact]
        public void ApplyCodeFix_ListsTheFixesAtADiagnostic_ThenAppliesOne()
        {
            var offer = _ide.Call("apply_code_fix", new { file_path = _ide.BrokenPath, line = 7 });
            Assert.True((bool)offer["success"], offer.ToString());
            string title = offer.Descendants().OfType<JProperty>().Where(p => p.Name == "title").Select(p => (string)p.Value)
                .First(t => t.IndexOf("unused", StringComparison.OrdinalIgnoreCase) >= 0);

            // dry_run reports the change to Broken.cs without writing it, so applied stays false
            // and the shared file is left unchanged.
            var applied = _ide.Call("apply_code_fix", new { file_path = _ide.BrokenPath, line = 7, fix = title, dry_run = true });
            Assert.True((bool)applied["success"], applied.ToString());
            Assert.False((bool)applied["applied"]);
            Assert.Contains("Broken.cs", applied.ToString());
        }

        [Fact]
        public void RenameSymbol_PlansTheRenameAcrossFiles()
        {
            // preview leaves the shared files untouched, and include_views false keeps views out
            // of the plan. The declaration and its uses give at least three edits.
            var answer = _ide.Call("rename_symbol", new { file_path = _ide.ShopPath, line = 5, column = 18, new_name = "PurchaseOrder", preview = true, include_views = false });
            Assert.True((bool)answer["success"], answer.ToString());
            Assert.False((bool)answer["applied"]);
            Assert.Equal("Order", (string)answer["oldName"]);
            Assert.True((int)answer["editCount"] >= 3);
        }
    }

    public class RegistryTests
    {
        [Fact]
        public void GetFileDiagnostics_ReportsAClassicViewsRazorSyntaxErrorAtItsLine()
        {
            // This test builds its own Ide because it writes a project and a view into the folder.
            using (var ide = new Ide())
            {
                // A project file with ToolsVersion is an old-style project, the kind whose views
                // the test name calls classic; its view is checked by the razor-editor source.
                ide.Folder.Write("Shop/Shop.csproj", "<Project ToolsVersion=\"15.0\" />");
                string view = ide.Folder.Write("Shop/Views/Home/About.cshtml", "<h1>About</h1>\n@{ var n = 1;\n<p>@n</p>\n");
                var answer = ide.Call("get_file_diagnostics", new { file_path = view });
                Assert.Equal("razor-editor", (string)answer["source"]);
                Assert.False((bool)answer["compiles"]);
                var error = Assert.Single(answer["diagnostics"]);
                Assert.Contains("missing a closing \"}\"", (string)error["message"]);
                Assert.Equal(2, (int)error["line"]);
                Assert.Equal(2, (int)error["column"]);
            }
        }

        [Fact]
        public void EventsJobs_ReadTheJournal_AndWaitForTheNextEvent()
        {
            using (var ide = new Ide(withViews: false))
            {
                // One appended event is returned, and nextSeq then reads 1.
                ide.Journal.Append("build", "begin", "Build started");
                var events = ide.Call("get_events", new { categories = "build" });
                Assert.Equal("Build started", (string)events["events"].Single()["summary"]);
                Assert.Equal(1, (int)events["nextSeq"]);

                // The wait runs on another thread, with after_seq 1 so the event already in the
                // journal does not count. The 20-second timeout keeps the test from hanging if no
                // event wakes it.
                var waiting = System.Threading.Tasks.Task.Run(() => ide.Call("wait_for_event", new { after_seq = 1, categories = "debugger", timeout_seconds = 20 }));
                // The pause lets the wait begin before anything is appended, so the test covers
                // being woken rather than an immediate answer.
                System.Threading.Thread.Sleep(100);
                // Only an event of a category it waits for wakes it.
                ide.Journal.Append("build", "done", "Build succeeded");
                // Only this debugger event comes back, and timedOut is false.
                ide.Journal.Append("debugger", "break", "Breakpoint hit");
                var woken = waiting.Result;
                Assert.False((bool)woken["timedOut"]);
                Assert.Equal("break", (string)woken["events"].Single()["type"]);
            }
        }

        [Fact]
        public void CompareProfiles_ReadsTheFilesItIsGiven_AndNamesTheOnesItCannot()
        {
            using (var ide = new Ide(withViews: false))
            {
                // Across the two files, App!Parse grows by 350 ms, App!Render shrinks by 300 ms
                // and App!NewStep appears at 50 ms; the changes are expected in that order.
                string before = ide.Folder.Write("before.speedscope.json", Speedscope.Profile(1000, ("App!Parse", 100), ("App!Render", 400)));
                string after = ide.Folder.Write("after.speedscope.json", Speedscope.Profile(1000, ("App!Parse", 450), ("App!Render", 100), ("App!NewStep", 50)));
                // This path is never written, so the before side has one readable file out of two.
                string missing = Path.Combine(ide.Folder.Root, "missing.speedscope.json");
                // With one readable run on each side there is too little data for a wall-clock
                // verdict. The missing file is named in the unreadable list rather than failing
                // the call.
                var answer = ide.Call("compare_profiles", new { before = new[] { before, missing }, after });
                Assert.True((bool)answer["success"], answer.ToString());
                Assert.Equal("App!Parse", (string)answer["changes"][0]["method"]);
                Assert.Equal(new[] { "grew", "shrank", "appeared" }, answer["changes"].Select(c => (string)c["kind"]));
                Assert.StartsWith("No wall-clock verdict: one run a side", (string)answer["verdict"]);
                Assert.StartsWith(missing, (string)answer["unreadable"].Single());
            }
        }

        [Fact]
        public void Registry_ServesWhatInitialised_UnderTheCatalogsNames()
        {
            using (var ide = new Ide(withViews: false))
            {
                // With views off, the groups that did not initialise leave their tool names out of
                // the registry.
                var names = ide.Registry.ToolNames.ToList();
                // Groups that did not initialise leave their tools to the server.
                Assert.DoesNotContain("compile_views", names);
                Assert.DoesNotContain("get_error_list", names);
                Assert.DoesNotContain("edit_file", names);
                Assert.DoesNotContain("get_server_info", names);
                Assert.Contains("get_bridge_info", names);
                // TryGet returns false for an unknown name and for null rather than throwing.
                Assert.True(ide.Registry.TryGet("get_bridge_info", out var info) && info.RequiresUiThread);
                Assert.False(ide.Registry.TryGet("no_such_tool", out _));
                Assert.False(ide.Registry.TryGet(null, out _));

                // Every name the extension serves is one the catalog declares.
                var catalog = JArray.Parse(InProcessTools.ManifestJson).Select(t => (string)t["name"]).ToList();
                Assert.Equal(64, catalog.Count);
                Assert.Empty(names.Except(catalog).Except(new[] { "get_bridge_info" }));

                // Without ViewTools, a view is left to the server.
                Assert.True(ide.Registry.TryGet("get_file_diagnostics", out var diagnostics));
                // Backslashes in the path are doubled so the argument stays valid JSON. GetResult
                // rethrows the tool's own exception rather than an AggregateException, so its
                // exact type can then be checked.
                var ex = Assert.ThrowsAny<Exception>(() => diagnostics.InvokeAsync("{\"file_path\":\"" + ide.ViewPath.Replace("\\", "\\\\") + "\"}", default).GetAwaiter().GetResult());
                Assert.IsType<ToolUnsupportedException>(ex);
            }
        }
    }
}
