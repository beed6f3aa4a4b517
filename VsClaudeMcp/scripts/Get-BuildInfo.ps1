# get_build_info: per project, the newest source and binary times and whether the binary is fresh.
param([string]$Configuration = 'Debug', [string]$Project, [int]$VsProcessId = 0)
. (Join-Path $PSScriptRoot 'VsCommon.ps1')
$solution = Find-Solution $null
if (-not $solution) { Exit-Failure 'No solution was found at or above the current folder.' }
$skip = '[\\/](bin|obj|\.vs|node_modules)[\\/]'
$sources = '.cs', '.vb', '.fs', '.cshtml', '.razor', '.xaml', '.resx', '.csproj', '.vbproj', '.fsproj', '.json', '.config'
$rows = foreach ($proj in Get-ChildItem -LiteralPath (Split-Path $solution) -Recurse -File -Include *.csproj, *.vbproj, *.fsproj) {
    if ($proj.FullName -match $skip) { continue }
    if ($Project -and $proj.BaseName -ine $Project) { continue }
    $dir = $proj.DirectoryName
    $files = @(Get-ChildItem -LiteralPath $dir -Recurse -File | Where-Object { $_.FullName.Substring($dir.Length) -notmatch $skip -and $sources -contains $_.Extension.ToLowerInvariant() })
    $binDir = Join-Path (Join-Path $dir 'bin') $Configuration
    $binaries = @(if (Test-Path -LiteralPath $binDir) { Get-ChildItem -LiteralPath $binDir -Recurse -File -Include *.dll, *.exe })
    $newestSource = $files | Sort-Object LastWriteTimeUtc -Descending | Select-Object -First 1
    $newestBinary = $binaries | Sort-Object LastWriteTimeUtc -Descending | Select-Object -First 1
    $stale = @(if ($newestBinary) { $files | Where-Object { $_.LastWriteTimeUtc -gt $newestBinary.LastWriteTimeUtc } | Sort-Object LastWriteTimeUtc -Descending | Select-Object -First 20 })
    [ordered]@{
        project = $proj.BaseName
        path = $proj.FullName
        newestSourceUtc = if ($newestSource) { $newestSource.LastWriteTimeUtc.ToString('o') } else { $null }
        newestBinaryUtc = if ($newestBinary) { $newestBinary.LastWriteTimeUtc.ToString('o') } else { $null }
        fresh = [bool]($newestBinary -and $stale.Count -eq 0)
        newerSources = @($stale | ForEach-Object { $_.FullName })
    }
}
$rows = @($rows)
if ($Project -and $rows.Count -eq 0) { Exit-Failure "No project named '$Project' under $(Split-Path $solution)." }
Write-Answer ([ordered]@{ success = $true; solution = $solution; configuration = $Configuration; projects = $rows })
