# Shared by every script: reaching Visual Studio, answering in JSON, and the rules more than one
# script needs. Dot-sourced: . "$PSScriptRoot\VsCommon.ps1"
Set-StrictMode -Version 2.0
$ErrorActionPreference = 'Stop'

# The answer: one compact JSON object on stdout.
function Write-Answer($Answer) {
    [Console]::Out.Write(($Answer | ConvertTo-Json -Depth 12 -Compress))
}

# A failure in the shape every tool uses for one; the script then ends with exit code 0, so the
# server passes the JSON on.
function Exit-Failure([string]$Message, [hashtable]$Extra = @{}) {
    $answer = [ordered]@{ success = $false; error = $Message }
    foreach ($key in $Extra.Keys) { $answer[$key] = $Extra[$key] }
    Write-Answer $answer
    exit 0
}

$script:VsRotSource = @'
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
public static class VsRot {
    [DllImport("ole32.dll")] static extern int GetRunningObjectTable(int reserved, out IRunningObjectTable table);
    [DllImport("ole32.dll")] static extern int CreateBindCtx(int reserved, out IBindCtx context);
    // The automation object of the Visual Studio with this process id (any, with 0).
    public static object Find(int processId) {
        IRunningObjectTable table; GetRunningObjectTable(0, out table);
        IEnumMoniker monikers; table.EnumRunning(out monikers);
        var one = new IMoniker[1];
        while (monikers.Next(1, one, IntPtr.Zero) == 0) {
            IBindCtx context; CreateBindCtx(0, out context);
            string name; one[0].GetDisplayName(context, null, out name);
            if (!name.StartsWith("!VisualStudio.DTE.")) continue;
            if (processId > 0 && !name.EndsWith(":" + processId)) continue;
            object dte; table.GetObject(one[0], out dte);
            return dte;
        }
        return null;
    }
}
'@

# Visual Studio's automation object (DTE): the instance with -VsProcessId, else the running one.
# A script that cannot reach it answers with the error the callers expect and ends.
function Connect-Vs([int]$VsProcessId) {
    $onWindows = ($PSVersionTable.PSEdition -ne 'Core') -or $IsWindows
    if (-not $onWindows) {
        Exit-Failure "Visual Studio is not reachable: its automation objects exist only on Windows." @{ vsReachable = $false }
    }
    try {
        if (-not ('VsRot' -as [type])) { Add-Type -TypeDefinition $script:VsRotSource }
        $dte = [VsRot]::Find($VsProcessId)
    } catch {
        Exit-Failure ("Visual Studio is not reachable: " + $_.Exception.Message) @{ vsReachable = $false }
    }
    if ($null -eq $dte) {
        $which = if ($VsProcessId -gt 0) { "process $VsProcessId" } else { "any running instance" }
        Exit-Failure "Visual Studio is not reachable: no Visual Studio automation object for $which. Is Visual Studio running?" @{ vsReachable = $false }
    }
    return $dte
}

# Runs a call on Visual Studio, retrying while it refuses calls because it is busy (a modal
# dialog): up to $Seconds, then 'busy'.
function Invoke-Vs([scriptblock]$Call, [int]$Seconds = 10) {
    $deadline = [DateTime]::UtcNow.AddSeconds($Seconds)
    while ($true) {
        try { return & $Call }
        catch {
            $hr = $_.Exception.HResult
            $busy = $hr -eq -2147418111 -or $hr -eq -2147417846   # RPC_E_CALL_REJECTED, RPC_E_SERVERCALL_RETRYLATER
            if (-not $busy) { throw }
            if ([DateTime]::UtcNow -gt $deadline) { throw [System.TimeoutException]::new('busy') }
            Start-Sleep -Milliseconds 250
        }
    }
}

function Get-ModeName([int]$Mode) {
    switch ($Mode) { 1 { 'design' } 2 { 'break' } 3 { 'run' } default { "unknown($Mode)" } }
}

# The solution file: the one Visual Studio has open when it is given, else the nearest *.sln or
# *.slnx at or above the current directory.
function Find-Solution($Dte) {
    if ($null -ne $Dte) {
        try { if ($Dte.Solution.IsOpen -and $Dte.Solution.FullName) { return $Dte.Solution.FullName } } catch { }
    }
    $dir = Get-Item -LiteralPath (Get-Location).Path
    while ($null -ne $dir) {
        $sln = Get-ChildItem -LiteralPath $dir.FullName -File -ErrorAction SilentlyContinue | Where-Object { $_.Extension -in '.sln', '.slnx' } | Select-Object -First 1
        if ($sln) { return $sln.FullName }
        $dir = $dir.Parent
    }
    return $null
}

# A project file under the solution's folder, by name or full path.
function Find-Project([string]$Solution, [string]$Wanted) {
    if (-not $Solution) { return $null }
    Get-ChildItem -LiteralPath (Split-Path $Solution) -Recurse -File -Include *.csproj, *.vbproj | Where-Object { $_.BaseName -ieq $Wanted -or $_.FullName -ieq $Wanted } | Select-Object -First 1
}

function ConvertFrom-B64([string]$Text) {
    if ([string]::IsNullOrEmpty($Text)) { return '' }
    return [Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($Text))
}

# Where run_build keeps its last full diagnostics, for get_error_list to re-filter.
function Get-BuildCachePath { Join-Path ([IO.Path]::GetTempPath()) 'vs-claude-mcp-last-build.json' }

# MSBuild's diagnostic lines: path(line,col): error CODE: message [project]. Each is kept once.
function ConvertFrom-BuildOutput([string[]]$Lines) {
    $seen = @{}
    $items = New-Object System.Collections.ArrayList
    foreach ($line in $Lines) {
        $m = [regex]::Match($line, '^\s*(?:\d+>)?(?<file>[^(]+?)(?:\((?<line>\d+)(?:,(?<col>\d+))?(?:[,\d]*)\))?\s*:\s*(?<sev>error|warning|message)\s+(?<code>[A-Za-z]+\d+)\s*:\s*(?<msg>.*?)(?:\s+\[(?<proj>[^\]]+)\])?\s*$')
        if (-not $m.Success) { continue }
        $key = $m.Value.Trim()
        if ($seen.ContainsKey($key)) { continue }
        $seen[$key] = $true
        [void]$items.Add([ordered]@{
            severity = $m.Groups['sev'].Value
            code = $m.Groups['code'].Value
            message = $m.Groups['msg'].Value
            file = $m.Groups['file'].Value.Trim()
            line = if ($m.Groups['line'].Success) { [int]$m.Groups['line'].Value } else { 0 }
            column = if ($m.Groups['col'].Success) { [int]$m.Groups['col'].Value } else { 0 }
            project = if ($m.Groups['proj'].Success) { $m.Groups['proj'].Value } else { $null }
        })
    }
    return ,$items
}

# The answer run_build and get_error_list give: counts of every item, then the items asked for.
function Format-Diagnostics($Items, [switch]$Summary, [switch]$IncludeWarnings, [int]$Limit, [string]$Source) {
    $errors = @($Items | Where-Object { $_.severity -eq 'error' })
    $warnings = @($Items | Where-Object { $_.severity -eq 'warning' })
    $answer = [ordered]@{
        success = $true
        source = $Source
        errorCount = $errors.Count
        warningCount = $warnings.Count
        messageCount = @($Items | Where-Object { $_.severity -eq 'message' }).Count
        count = @($Items).Count
    }
    if (-not $Summary) {
        $shown = @($Items | Where-Object { $IncludeWarnings -or $_.severity -eq 'error' })
        $answer.truncated = $Limit -gt 0 -and $shown.Count -gt $Limit
        if ($answer.truncated) { $shown = @($shown | Select-Object -First $Limit) }
        $answer.errors = $shown
    }
    return $answer
}

# edit_file's rules, on the text of a file: an exact old string (unique unless ReplaceAll), a
# regex, or a range of whole lines with its guards. Returns @{ Text; Replacements; ... } or @{ Error }.
function Get-EditResult([string]$Text, [string]$Old, [string]$New, [switch]$ReplaceAll, [switch]$Regex,
                        [int]$StartLine, [int]$EndLine, [string]$StartContains, [string]$EndContains, [switch]$LineRange) {
    $eol = if ($Text.Contains("`r`n")) { "`r`n" } else { "`n" }
    $New = $New.Replace("`r`n", "`n").Replace("`n", $eol)
    if ($LineRange) {
        $lines = New-Object System.Collections.ArrayList
        if ($Text.Length -gt 0) { foreach ($l in [regex]::Split($Text.TrimEnd("`n").TrimEnd("`r"), "\r?\n")) { [void]$lines.Add($l) } }
        $count = $lines.Count
        if ($StartLine -lt 1 -or $StartLine -gt $count + 1) { return @{ Error = "start_line $StartLine is outside the file (1 to $($count + 1)); it has $count lines." } }
        if ($EndLine -lt $StartLine - 1 -or $EndLine -gt $count) { return @{ Error = "end_line $EndLine must be between start_line - 1 (to insert) and the last line, $count." } }
        if ($StartContains -and ($StartLine -gt $count -or -not $lines[$StartLine - 1].Contains($StartContains))) { return @{ Error = "Line $StartLine does not contain start_line_contains, so the file has shifted since it was read. Nothing was changed." } }
        if ($EndContains -and ($EndLine -lt 1 -or -not $lines[$EndLine - 1].Contains($EndContains))) { return @{ Error = "Line $EndLine does not contain end_line_contains, so the file has shifted since it was read. Nothing was changed." } }
        $removed = @(if ($EndLine -ge $StartLine) { $lines.GetRange($StartLine - 1, $EndLine - $StartLine + 1) })
        $insert = @(if ($New.Length -gt 0) { [regex]::Split($New.TrimEnd("`n").TrimEnd("`r"), "\r?\n") })
        if ($removed.Count -gt 0) { $lines.RemoveRange($StartLine - 1, $removed.Count) }
        $lines.InsertRange($StartLine - 1, [string[]]$insert)
        $result = [string]::Join($eol, [string[]]$lines.ToArray())
        if ($lines.Count -gt 0 -and ($Text.EndsWith("`n") -or $StartLine -eq $count + 1)) { $result += $eol }
        return @{ Text = $result; Replacements = 1; RemovedLines = $removed.Count; FirstRemoved = ($removed | Select-Object -First 1); LastRemoved = ($removed | Select-Object -Last 1) }
    }
    if ([string]::IsNullOrEmpty($Old)) { return @{ Error = 'Say what to change: old_string (exact text, or a pattern with regex=true), or start_line/end_line for whole lines.' } }
    if ($Regex) {
        try { $pattern = [regex]::new(($Old -replace '(?<!\\)\$(?![^\[]*\])', '(?=\r?$)'), 'Multiline', [TimeSpan]::FromSeconds(2)) }
        catch { return @{ Error = "old_string is not a valid regular expression: $($_.Exception.InnerException.Message)" } }
        $found = $pattern.Matches($Text).Count
        if ($found -eq 0) { return @{ Error = 'old_string was not found in the file.' } }
        if ($found -gt 1 -and -not $ReplaceAll) { return @{ Error = "old_string matches $found places. Add surrounding text to make it unique, or pass replace_all=true." } }
        return @{ Text = $pattern.Replace($Text, $New); Replacements = $found }
    }
    $find = if ($Text.Contains($Old)) { $Old } else { $Old.Replace("`r`n", "`n").Replace("`n", $eol) }
    $found = ([regex]::Matches($Text, [regex]::Escape($find))).Count
    if ($found -eq 0) { return @{ Error = 'old_string was not found in the file. Read the file again: it may have changed, or differ in whitespace.' } }
    if ($found -gt 1 -and -not $ReplaceAll) { return @{ Error = "old_string matches $found places. Add surrounding text to make it unique, or pass replace_all=true." } }
    return @{ Text = $Text.Replace($find, $New); Replacements = $found }
}
