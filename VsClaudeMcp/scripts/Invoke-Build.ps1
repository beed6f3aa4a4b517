# run_build: builds the open solution (or one project) with MSBuild, parses the diagnostics, and
# caches them all for get_error_list.
param([string]$Configuration = 'Debug', [string]$Project, [switch]$Summary, [switch]$IncludeWarnings,
      [switch]$IncludeOutputTail, [int]$Limit = 0, [int]$VsProcessId = 0)
. (Join-Path $PSScriptRoot 'VsCommon.ps1')
$dte = $null
if ((($PSVersionTable.PSEdition -ne 'Core') -or $IsWindows) -and $VsProcessId -gt 0) {
    try { if (-not ('VsRot' -as [type])) { Add-Type -TypeDefinition $script:VsRotSource }; $dte = [VsRot]::Find($VsProcessId) } catch { }
}
$solution = Find-Solution $dte
if (-not $solution) { Exit-Failure 'No solution to build: none is open in Visual Studio and none was found at or above the current folder.' }
$target = $solution
if ($Project) {
    $found = Get-ChildItem -LiteralPath (Split-Path $solution) -Recurse -File -Include *.csproj, *.vbproj, *.fsproj -ErrorAction SilentlyContinue |
        Where-Object { $_.BaseName -ieq $Project -or $_.FullName -ieq $Project } | Select-Object -First 1
    if (-not $found) { Exit-Failure "No project named '$Project' was found under $(Split-Path $solution)." }
    $target = $found.FullName
}
$started = [Diagnostics.Stopwatch]::StartNew()
$output = @(& dotnet build $target -c $Configuration -nologo '-clp:NoSummary' 2>&1 | ForEach-Object { "$_" })
$exit = $LASTEXITCODE
$items = ConvertFrom-BuildOutput $output
@{ builtUtc = [DateTime]::UtcNow.ToString('o'); target = $target; items = $items } | ConvertTo-Json -Depth 6 | Set-Content -LiteralPath (Get-BuildCachePath) -Encoding UTF8
$answer = Format-Diagnostics $items -Summary:$Summary -IncludeWarnings:$IncludeWarnings -Limit $Limit -Source 'msbuild'
$answer.success = $exit -eq 0
$answer.buildSucceeded = $exit -eq 0
$answer.target = $target
$answer.configuration = $Configuration
$answer.durationMs = [int]$started.ElapsedMilliseconds
if ($IncludeOutputTail) { $answer.outputTail = ($output | Select-Object -Last 60) -join "`n" }
Write-Answer $answer
