# get_error_list without the extension: the last run_build's diagnostics, re-filtered.
param([switch]$Summary, [switch]$IncludeWarnings, [int]$Limit = 0, [int]$VsProcessId = 0)
. (Join-Path $PSScriptRoot 'VsCommon.ps1')
$cache = Get-BuildCachePath
if (-not (Test-Path -LiteralPath $cache)) { Exit-Failure 'No build has run yet: call run_build first; its diagnostics are what this replays.' @{ source = 'lastBuildCache' } }
$last = Get-Content -LiteralPath $cache -Raw | ConvertFrom-Json
$answer = Format-Diagnostics @($last.items) -Summary:$Summary -IncludeWarnings:$IncludeWarnings -Limit $Limit -Source 'lastBuildCache'
$answer.builtUtc = $last.builtUtc
$answer.note = 'Replayed from the last run_build; live analyzer and IntelliSense entries need the extension.'
Write-Answer $answer
