# nuget_install, nuget_remove, nuget_restore, nuget_list without the extension: the dotnet CLI,
# which handles SDK-style projects only.
param([Parameter(Mandatory)][ValidateSet('install', 'remove', 'restore', 'list')][string]$Operation, [string]$Package, [string]$Version,
      [string]$Project, [switch]$Outdated, [int]$VsProcessId = 0)
. (Join-Path $PSScriptRoot 'VsCommon.ps1')
$solution = Find-Solution $null
$target = $solution
if ($Project) {
    $found = if ($solution) { Get-ChildItem -LiteralPath (Split-Path $solution) -Recurse -File -Include *.csproj, *.vbproj, *.fsproj | Where-Object { $_.BaseName -ieq $Project -or $_.FullName -ieq $Project } | Select-Object -First 1 }
    if (-not $found) { Exit-Failure "No project named '$Project' was found." }
    $target = $found.FullName
}
if (-not $target) { Exit-Failure 'No solution was found at or above the current folder.' }
switch ($Operation) {
    'install' { if (-not $Project -or -not $Package) { Exit-Failure 'nuget_install needs package and project.' }; $arguments = @('add', $target, 'package', $Package) + @(if ($Version) { '--version', $Version }) }
    'remove' { if (-not $Project -or -not $Package) { Exit-Failure 'nuget_remove needs package and project.' }; $arguments = @('remove', $target, 'package', $Package) }
    'restore' { $arguments = @('restore', $target) }
    'list' { $arguments = @('list', $target, 'package', '--format', 'json') + @(if ($Outdated) { '--outdated' }) }
}
$output = @(& dotnet @arguments 2>&1 | ForEach-Object { "$_" })
$ok = $LASTEXITCODE -eq 0
$answer = [ordered]@{ success = $ok; operation = $Operation; target = $target; package = $Package; version = $Version }
if ($Operation -eq 'list' -and $ok) {
    $report = ($output -join "`n") | ConvertFrom-Json
    $answer.projects = @(foreach ($p in @($report.projects)) {
        [ordered]@{ path = $p.path; packages = @(foreach ($f in @($p.frameworks)) { foreach ($pkg in @(if ($f.PSObject.Properties['topLevelPackages']) { $f.topLevelPackages })) {
            [ordered]@{ framework = $f.framework; id = $pkg.id; requested = $pkg.requestedVersion; resolved = $pkg.resolvedVersion; latest = if ($pkg.PSObject.Properties['latestVersion']) { $pkg.latestVersion } else { $null } } } }) }
    })
} else {
    $answer.output = ($output | Select-Object -Last 40) -join "`n"
}
if (-not $ok) { $answer.error = "dotnet $($arguments[0]) failed; see output." }
Write-Answer $answer
