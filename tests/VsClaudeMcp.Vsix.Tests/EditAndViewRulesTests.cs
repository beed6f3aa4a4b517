using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis.Text;
using VsClaudeMcp.Contracts;

namespace VsClaudeMcp.Vsix.Tests
{
    public class EditFileRulesTests
    {
        private static string Edit(string text, string argumentsJson, out EditTools.EditPlan plan)
        {
            plan = EditTools.Plan(text, JsonScanner.ReadObject(argumentsJson));
            if (plan.Error != null) return null;
            foreach (var r in plan.Replacements.OrderByDescending(r => r.Start))
                text = text.Substring(0, r.Start) + r.Text + text.Substring(r.Start + r.Length);
            return text;
        }

        [Fact]
        public void ExactText_MustMatchOnce_UnlessReplaceAll()
        {
            const string text = "int a = 1;\nint b = 1;\n";
            Assert.Equal("int a = 2;\nint b = 1;\n", Edit(text, "{\"old_string\":\"a = 1\",\"new_string\":\"a = 2\"}", out _));
            Assert.Null(Edit(text, "{\"old_string\":\"= 1\",\"new_string\":\"= 2\"}", out var plan));
            Assert.Contains("matches 2 places", plan.Error);
            Assert.Equal("int a = 2;\nint b = 2;\n", Edit(text, "{\"old_string\":\"= 1\",\"new_string\":\"= 2\",\"replace_all\":true}", out _));
            Assert.Null(Edit(text, "{\"old_string\":\"c = 1\",\"new_string\":\"x\"}", out plan));
            Assert.Contains("not found", plan.Error);
        }

        [Fact]
        public void ExactText_KeepsTheFilesCrlfLineEndings()
        {
            const string text = "one\r\ntwo\r\nthree\r\n";
            Assert.Equal("one\r\n2a\r\n2b\r\nthree\r\n", Edit(text, "{\"old_string\":\"two\\nthree\",\"new_string\":\"2a\\n2b\\nthree\"}", out _));
        }

        [Fact]
        public void Regex_SubstitutesGroups_AndAnchorsLinesInCrlfFiles()
        {
            const string text = "var x = Foo(1);\r\nvar y = Foo(22);\r\n";
            Assert.Equal("var x = Bar(1, $);\r\nvar y = Bar(22, $);\r\n",
                Edit(text, "{\"old_string\":\"Foo\\\\((?<n>\\\\d+)\\\\)\",\"new_string\":\"Bar(${n}, $$)\",\"regex\":true,\"replace_all\":true}", out _));
            Assert.Equal("var x = Foo(1);!\r\nvar y = Foo(22);!\r\n", Edit(text, "{\"old_string\":\";$\",\"new_string\":\";!\",\"regex\":true,\"replace_all\":true}", out _));
            Assert.Null(Edit(text, "{\"old_string\":\"(\",\"new_string\":\"x\",\"regex\":true}", out var plan));
            Assert.Contains("not a valid regular expression", plan.Error);
        }

        [Fact]
        public void LineRange_ReplacesDeletesInsertsAndAppends()
        {
            const string text = "a\nb\nc\n";
            Assert.Equal("a\nB\nC\n", Edit(text, "{\"start_line\":2,\"end_line\":3,\"new_string\":\"B\\nC\"}", out var plan));
            Assert.Equal(2, plan.RemovedLines);
            Assert.Equal("b", plan.FirstRemoved);
            Assert.Equal("c", plan.LastRemoved);
            Assert.Equal("a\nc\n", Edit(text, "{\"start_line\":2,\"new_string\":\"\"}", out _));
            Assert.Equal("a\nnew\nb\nc\n", Edit(text, "{\"start_line\":2,\"end_line\":1,\"new_string\":\"new\"}", out plan));
            Assert.Equal(0, plan.RemovedLines);
            Assert.Equal("a\nb\nc\nd\n", Edit(text, "{\"start_line\":4,\"new_string\":\"d\"}", out _));
            Assert.Equal("a\nb\nd\n", Edit("a\nb", "{\"start_line\":3,\"new_string\":\"d\"}", out _));
        }

        [Fact]
        public void LineRange_GuardsRefuseAShiftedFile_AndOutOfRangeLines()
        {
            const string text = "a\nb\nc\n";
            Assert.Equal("a\nX\nc\n", Edit(text, "{\"start_line\":2,\"start_line_contains\":\"b\",\"new_string\":\"X\"}", out _));
            Assert.Null(Edit(text, "{\"start_line\":2,\"start_line_contains\":\"c\",\"new_string\":\"X\"}", out var plan));
            Assert.Contains("has shifted", plan.Error);
            Assert.Null(Edit(text, "{\"start_line\":1,\"end_line\":2,\"end_line_contains\":\"a\",\"new_string\":\"X\"}", out plan));
            Assert.Contains("end_line_contains", plan.Error);
            Assert.Null(Edit(text, "{\"start_line\":5,\"new_string\":\"X\"}", out plan));
            Assert.Contains("outside the file", plan.Error);
            Assert.Null(Edit(text, "{\"start_line\":2,\"end_line\":4,\"new_string\":\"X\"}", out plan));
            Assert.Null(Edit(text, "{\"new_string\":\"X\"}", out plan));
            Assert.Contains("Say what to change", plan.Error);
        }
    }

    public class ViewPathRulesTests
    {
        [Fact]
        public void Paths_TellViewsProjectionsAndGeneratedCodeApart()
        {
            Assert.True(ViewTools.IsViewPath(@"C:\web\Views\Home\Index.cshtml"));
            Assert.True(ViewTools.IsViewPath("Index.VBHTML"));
            Assert.True(ViewTools.IsViewPath("Counter.razor"));
            Assert.False(ViewTools.IsViewPath("Index.cshtml.cs"));
            Assert.True(ViewTools.IsRazorPath("Counter.razor"));
            Assert.False(ViewTools.IsRazorPath("Index.vbhtml"));

            const string generated = @"C:\web\Microsoft.NET.Sdk.Razor.SourceGenerators\Microsoft.NET.Sdk.Razor.SourceGenerators.RazorSourceGenerator\Views_Home_Index_cshtml.g.cs";
            Assert.True(ViewTools.IsRazorGeneratedPath(generated));
            Assert.True(ViewTools.IsRazorGeneratedPath("Pages_Counter_razor.g.cs"));
            Assert.False(ViewTools.IsProjectionPath(generated));

            Assert.True(ViewTools.IsProjectionPath(@"C:\web\Views\Home\Index.cshtml.g.cs"));
            Assert.False(ViewTools.IsProjectionPath(@"C:\web\Views\Home\Index.cshtml"));
            Assert.False(ViewTools.IsProjectionPath(@"C:\web\Models\Home.cs"));
            using (var home = new TempHome())
                Assert.False(ViewTools.IsProjectionPath(home.Write("Pages/Index.cshtml.cs", "class IndexModel {}")));
            Assert.Equal(@"C:\web\Views\Home\Index.cshtml", ViewTools.ViewPathOf(@"C:\web\Views\Home\Index.cshtml.g.cs"));
            Assert.Equal(@"C:\web\Models\Home.cs", ViewTools.ViewPathOf(@"C:\web\Models\Home.cs"));
        }

        [Fact]
        public void ViewLineOf_FollowsLineDirectives_AndSkipsScaffolding()
        {
            var cs = SourceText.From(string.Join("\n",
                "class Index {",                             // 1
                "#line 12 \"C:\\\\web\\\\Index.cshtml\"",     // 2
                "  Write(Model.Name);",                      // 3 -> view line 12
                "  Write(Model.Age);",                       // 4 -> view line 13
                "#line default",                             // 5
                "#line hidden",                              // 6
                "  Scaffold();",                             // 7 -> none
                "}"));
            Assert.Null(ViewTools.ViewLineOf(cs, cs.Lines[0].Start));
            Assert.Equal(12, ViewTools.ViewLineOf(cs, cs.Lines[2].Start + 4));
            Assert.Equal(13, ViewTools.ViewLineOf(cs, cs.Lines[3].Start));
            Assert.Null(ViewTools.ViewLineOf(cs, cs.Lines[6].Start));

            var vb = SourceText.From("#ExternalSource(\"C:\\web\\Index.vbhtml\", 7)\nWrite(Model.Name)\n#End ExternalSource\nX()");
            Assert.Equal(7, ViewTools.ViewLineOf(vb, vb.Lines[1].Start));
            Assert.Null(ViewTools.ViewLineOf(vb, vb.Lines[3].Start));
        }
    }
}
