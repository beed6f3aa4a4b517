using System.Diagnostics;
using System.Text;

namespace VsClaudeMcp.Tests;

/// <summary>Starts the built server, as Claude Code does, from the copy beside the tests.</summary>
internal static class ServerProcess
{
    public static ProcessStartInfo StartInfo(params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            StandardOutputEncoding = new UTF8Encoding(false),
        };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "VsClaudeMcp.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment.Remove("VS_CLAUDE_MCP_PID");
        return psi;
    }

    /// <summary>One-shot mode: the arguments on stdin, the answer and the exit code back.</summary>
    public static (int ExitCode, string Stdout) Call(string tool, string stdin, int? vsPid = null)
    {
        var psi = StartInfo("--call", tool);
        if (vsPid.HasValue) psi.Environment["VS_CLAUDE_MCP_PID"] = vsPid.Value.ToString();
        using var process = Process.Start(psi)!;
        process.StandardInput.Write(stdin);
        process.StandardInput.Close();
        var stdout = process.StandardOutput.ReadToEndAsync();
        Assert.True(process.WaitForExit(60000), "the server did not exit");
        return (process.ExitCode, stdout.Result);
    }
}
