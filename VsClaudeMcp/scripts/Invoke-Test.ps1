# run_test without the extension: runs the test projects' built assemblies under bin\<Configuration>
# with the test platform; build first, or it runs what is there.
param([string]$Configuration = 'Debug', [string]$Filter, [string]$Project, [int]$VsProcessId = 0)
. (Join-Path $PSScriptRoot 'VsCommon.ps1')
$solution = Find-Solution $null
if (-not $solution) { Exit-Failure 'No solution was found at or above the current folder.' @{ source = 'vstestConsole' } }
$projects = @(Get-ChildItem -LiteralPath (Split-Path $solution) -Recurse -File -Include *.csproj, *.vbproj, *.fsproj |
    Where-Object { $_.FullName -notmatch '[\\/](bin|obj)[\\/]' -and (Get-Content -LiteralPath $_.FullName -Raw) -match 'Microsoft\.NET\.Test\.Sdk|<IsTestProject>true|xunit|nunit|MSTest' } |
    Where-Object { -not $Project -or $_.BaseName -ieq $Project })
$assemblies = @(foreach ($p in $projects) {
    Get-ChildItem -LiteralPath (Join-Path (Join-Path $p.DirectoryName 'bin') $Configuration) -Recurse -File -Filter "$($p.BaseName).dll" -ErrorAction SilentlyContinue | Select-Object -First 1 | ForEach-Object { $_.FullName }
})
if ($Project -and $projects.Count -eq 0) { Exit-Failure "No test project named '$Project' was found under $(Split-Path $solution)." @{ source = 'vstestConsole' } }
if ($assemblies.Count -eq 0) { Exit-Failure "No built test assembly was found under $(Join-Path 'bin' $Configuration); run run_build first." @{ source = 'vstestConsole' } }
$arguments = @('test') + $assemblies + @('--nologo')
if ($Filter) { $arguments += @('--filter', $Filter) }
$output = @(& dotnet @arguments 2>&1 | ForEach-Object { "$_" })
$failed = @($output | ForEach-Object { if ($_ -match '^\s*Failed\s+(?<name>\S+)') { $Matches['name'] } } | Select-Object -Unique)
$totals = $output | Where-Object { $_ -match '(Passed|Failed)!\s+-\s+Failed:\s+(?<f>\d+),\s+Passed:\s+(?<p>\d+),\s+Skipped:\s+(?<s>\d+),\s+Total:\s+(?<t>\d+)' } | ForEach-Object { $Matches }
$sum = @{ f = 0; p = 0; s = 0; t = 0 }
foreach ($m in @($totals)) { foreach ($k in 'f', 'p', 's', 't') { $sum[$k] += [int]$m[$k] } }
Write-Answer ([ordered]@{ success = $LASTEXITCODE -eq 0 -and $sum.t -gt 0; source = 'vstestConsole'; configuration = $Configuration
    total = $sum.t; passed = $sum.p; failed = $sum.f; skipped = $sum.s; failedTests = $failed
    note = 'Ran the assemblies already built; only the names of failures are known on this path.' })
