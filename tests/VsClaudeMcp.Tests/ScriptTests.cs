/*
 * Drives the server's PowerShell fallback end to end. Call starts the built server with --call and
 * a tool name, writes the JSON arguments to its standard input and parses the JSON it prints,
 * while Rules runs PowerShell directly with VsCommon.ps1 dot-sourced and parses what the script
 * prints. Both put the stubs powershell folder first on PATH through WithStandIn. Each tool test
 * builds a temporary folder of projects, uses it as the working directory and deletes it in
 * finally.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace VsClaudeMcp.Tests;

/// <summary>
/// The server's PowerShell fallback, run here through the powershell.exe stand-in in stubs/
/// (PowerShell 7). Visual Studio's automation objects do not exist here.
/// </summary>
public class ScriptTests
{
    /// <summary>
    /// Computed once, when the type loads, by walking up from the test output folder. If no
    /// ancestor holds VsClaudeMcp.sln, Parent eventually comes back null and the loop throws.
    /// </summary>
    private static readonly string Root = FindRoot();
    private static readonly string StandIn = Path.Combine(Root, "stubs", "powershell");

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "VsClaudeMcp.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }

    private static ProcessStartInfo WithStandIn(ProcessStartInfo psi, string workingDirectory)
    {
        // Prepending keeps the rest of PATH intact, so any child that looks up powershell.exe by
        // name finds the one in this folder before an installed PowerShell.
        psi.Environment["PATH"] = StandIn + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        psi.WorkingDirectory = workingDirectory;
        return psi;
    }

    /// <summary>One tool call through the built server, from a given folder.</summary>
    private static JsonNode Call(string tool, string arguments, string folder)
    {
        var psi = WithStandIn(ServerProcess.StartInfo("--call", tool), folder);
        using var process = Process.Start(psi)!;
        // Closing standard input marks the end of the arguments for the server.
        process.StandardInput.Write(arguments);
        process.StandardInput.Close();
        // Reading asynchronously before WaitForExit keeps a full output pipe from stalling the
        // child. The long timeout leaves room for a real build.
        var stdout = process.StandardOutput.ReadToEndAsync();
        Assert.True(process.WaitForExit(180000));
        return JsonNode.Parse(stdout.Result)!;
    }

    /// <summary>Runs PowerShell with the scripts' shared piece loaded, and reads the JSON it prints.</summary>
    private static JsonNode Rules(string script)
    {
        // Runs from the repository root, with both streams captured so a failure can report its
        // stderr.
        var psi = WithStandIn(new ProcessStartInfo(Path.Combine(StandIn, "powershell.exe")) { RedirectStandardOutput = true, RedirectStandardError = true }, Root);
        // Dot-sourcing the VsCommon.ps1 copied into the test output defines Get-EditResult and
        // Write-Answer before the given script runs.
        foreach (var a in new[] { "-NoProfile", "-Command", ". '" + Path.Combine(AppContext.BaseDirectory, "scripts", "VsCommon.ps1") + "'; " + script })
            psi.ArgumentList.Add(a);
        using var process = Process.Start(psi)!;
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        Assert.True(process.WaitForExit(60000));
        // On a nonzero exit, the PowerShell error text becomes the assertion message.
        Assert.True(process.ExitCode == 0, stderr.Result);
        return JsonNode.Parse(stdout.Result)!;
    }

    [Fact]
    public void RunBuildAndGetErrorList_GoFromArgumentsToTheScriptAndBack()
    {
        var folder = Directory.CreateTempSubdirectory("fallback-").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(folder, "App"));
            File.WriteAllText(Path.Combine(folder, "App", "App.csproj"), "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup></Project>");
            File.WriteAllText(Path.Combine(folder, "App", "A.cs"), "class A\n{\n    int M() { int unused = 1; return missing; }\n}\n");
            // An empty Sol.sln is enough to give the folder a solution file.
            File.WriteAllText(Path.Combine(folder, "Sol.sln"), "");

            var build = Call("run_build", "{\"project\":\"App\"}", folder);
            Assert.Equal("msbuild", (string?)build["source"]);
            Assert.False((bool)build["buildSucceeded"]!);
            var error = Assert.Single(build["errors"]!.AsArray())!;
            Assert.Equal("CS0103", (string?)error["code"]);
            Assert.Equal(3, (int)error["line"]!);
            Assert.Equal(1, (int)build["warningCount"]!);

            // Answered from the cached result of the run_build call above. Counting the error and
            // the warning gives 2, and limit 1 keeps one entry and sets truncated.
            var list = Call("get_error_list", "{\"include_warnings\":true,\"limit\":1}", folder);
            Assert.Equal("lastBuildCache", (string?)list["source"]);
            Assert.Equal(2, (int)list["count"]!);
            Assert.True((bool)list["truncated"]!);
            Assert.Single(list["errors"]!.AsArray());

            // Backslashes are doubled so the Windows path survives inside the JSON string. With no
            // Visual Studio, the navigation tool must fail rather than fall back.
            var unreachable = Call("navigate_to", "{\"file_path\":\"" + Path.Combine(folder, "App", "A.cs").Replace("\\", "\\\\") + "\",\"line\":2}", folder);
            Assert.False((bool)unreachable["success"]!);
            Assert.StartsWith("Visual Studio is not reachable", (string?)unreachable["error"]);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void GetFileDiagnostics_BringsBackTheErrorsOfThatFile()
    {
        var folder = Directory.CreateTempSubdirectory("fallback-").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(folder, "App"));
            File.WriteAllText(Path.Combine(folder, "App", "App.csproj"), "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup></Project>");
            File.WriteAllText(Path.Combine(folder, "App", "A.cs"), "class A\n{\n    int M() { return missing; }\n}\n");
            // B.cs has an error of its own. Asking about A.cs must return only A's, which shows
            // the result is filtered by file.
            File.WriteAllText(Path.Combine(folder, "App", "B.cs"), "class B { int N() { return other; } }\n");

            var file = Path.Combine(folder, "App", "A.cs");
            var answer = Call("get_file_diagnostics", "{\"file_path\":\"" + file.Replace("\\", "\\\\") + "\"}", folder);
            var error = Assert.Single(answer["errors"]!.AsArray())!;
            Assert.Equal("CS0103", (string?)error["code"]);
            Assert.Equal(3, (int)error["line"]!);
            Assert.Equal(file, (string?)error["file"]);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void NuGetList_CoversASolutionWhoseProjectHasNoPackages()
    {
        var folder = Directory.CreateTempSubdirectory("fallback-").FullName;
        try
        {
            foreach (var (name, items) in new[] { ("A", ""), ("B", "<ItemGroup><PackageReference Include=\"Newtonsoft.Json\" Version=\"13.0.3\" /></ItemGroup>") })
            {
                Directory.CreateDirectory(Path.Combine(folder, name));
                File.WriteAllText(Path.Combine(folder, name, name + ".csproj"), "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup>" + items + "</Project>");
            }
            // The .slnx lists both projects. Project A has no PackageReference, yet it must still
            // appear, with an empty packages array.
            File.WriteAllText(Path.Combine(folder, "Sol.slnx"), "<Solution><Project Path=\"A/A.csproj\" /><Project Path=\"B/B.csproj\" /></Solution>");

            var answer = Call("nuget_list", "{}", folder);
            Assert.True((bool)answer["success"]!, answer.ToJsonString());
            var projects = answer["projects"]!.AsArray();
            Assert.Equal(2, projects.Count);
            Assert.Empty(projects.Single(p => ((string)p!["path"]!).EndsWith("A.csproj"))!["packages"]!.AsArray());
            var package = Assert.Single(projects.Single(p => ((string)p!["path"]!).EndsWith("B.csproj"))!["packages"]!.AsArray())!;
            Assert.Equal("Newtonsoft.Json", (string?)package["id"]);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void EditRules_MatchOnceReplaceAllRegexAndGuardedLineRanges()
    {
        // '= 1' occurs twice, so without -ReplaceAll the edit is refused rather than applied to
        // the first match.
        var exact = Rules("$r = Get-EditResult \"a = 1`nb = 1`n\" '= 1' '= 2'; Write-Answer @{ e = $r.Error }");
        Assert.Contains("matches 2 places", (string?)exact["e"]);
        var all = Rules("$r = Get-EditResult \"a = 1`r`nb = 1`r`n\" '= 1' '= 2' -ReplaceAll; Write-Answer @{ t = $r.Text; n = $r.Replacements }");
        Assert.Equal("a = 2\r\nb = 2\r\n", (string?)all["t"]);
        // With CRLF line endings, each replacement keeps its \r\n, so $ must match at the end of
        // each line, before the carriage return.
        var regex = Rules("$r = Get-EditResult \"x = Foo(1);`r`ny = Foo(22);`r`n\" 'Foo\\((?<n>\\d+)\\);$' 'Bar(${n});' -Regex -ReplaceAll; Write-Answer @{ t = $r.Text }");
        Assert.Equal("x = Bar(1);\r\ny = Bar(22);\r\n", (string?)regex["t"]);
        var lines = Rules("$r = Get-EditResult \"a`nb`nc`n\" '' \"B`nB2\" -LineRange -StartLine 2 -EndLine 2 -StartContains 'b'; Write-Answer @{ t = $r.Text; first = $r.FirstRemoved }");
        Assert.Equal("a\nB\nB2\nc\n", (string?)lines["t"]);
        Assert.Equal("b", (string?)lines["first"]);
        var shifted = Rules("$r = Get-EditResult \"a`nb`nc`n\" '' 'X' -LineRange -StartLine 2 -EndLine 2 -StartContains 'c'; Write-Answer @{ e = $r.Error }");
        Assert.Contains("has shifted", (string?)shifted["e"]);
        var insert = Rules("$r = Get-EditResult \"a`nb`n\" '' 'new' -LineRange -StartLine 3 -EndLine 2; Write-Answer @{ t = $r.Text }");
        Assert.Equal("a\nb\nnew\n", (string?)insert["t"]);
    }
}
