# ef_add_migration and ef_list_migrations: dotnet ef against a Code-First EF Core project.
param([Parameter(Mandatory)][ValidateSet('add', 'list')][string]$Operation, [string]$Name, [string]$Project, [string]$StartupProject,
      [string]$Context, [string]$OutputDir, [string]$Configuration, [switch]$NoBuild, [int]$VsProcessId = 0)
. (Join-Path $PSScriptRoot 'VsCommon.ps1')
$solution = Find-Solution $null
if (-not $Project) { Exit-Failure 'project is required.' }
$proj = Find-Project $solution $Project
if (-not $proj) { Exit-Failure "No project named '$Project' was found." }
$pmc = if ($Operation -eq 'add') { 'ef_add_migration_pmc' } else { 'ef_list_migrations_pmc' }
$text = Get-Content -LiteralPath $proj.FullName -Raw
$config = Join-Path $proj.DirectoryName 'packages.config'
if (Get-ChildItem -LiteralPath $proj.DirectoryName -Recurse -Filter *.edmx -ErrorAction SilentlyContinue | Select-Object -First 1) { Exit-Failure "$Project uses an EDMX model (Database-First); dotnet ef cannot work with it. Use $pmc instead." }
if ($text -match 'Include="EntityFramework[",]' -or ((Test-Path -LiteralPath $config) -and (Get-Content -LiteralPath $config -Raw) -match 'id="EntityFramework"')) { Exit-Failure "$Project references the EF6 'EntityFramework' package, which dotnet ef does not drive. Use $pmc instead." }
if ($text -match '<COMReference') { Exit-Failure "$Project has COM references, which dotnet ef cannot build. Use $pmc instead." }
$startup = if ($StartupProject) { Find-Project $solution $StartupProject } else { $proj }
if (-not $startup) { Exit-Failure "No project named '$StartupProject' was found." }
$arguments = @('ef', 'migrations', $Operation) + @(if ($Operation -eq 'add') { if (-not $Name) { Exit-Failure 'name is required.' }; $Name }) +
    @('--project', $proj.FullName, '--startup-project', $startup.FullName) +
    @(if ($Context) { '--context', $Context }) + @(if ($OutputDir -and $Operation -eq 'add') { '--output-dir', $OutputDir }) +
    @(if ($Configuration) { '--configuration', $Configuration }) + @(if ($NoBuild) { '--no-build' }) + @('--json')
$output = @(& dotnet @arguments 2>&1 | ForEach-Object { "$_" })
$ok = $LASTEXITCODE -eq 0
$answer = [ordered]@{ success = $ok; operation = $Operation; project = $proj.BaseName }
if ($Operation -eq 'list' -and $ok) {
    $json = ($output | Where-Object { $_ -notmatch '^(Build |info|warn)' }) -join "`n"
    $start = $json.IndexOf('[')
    $answer.migrations = @(if ($start -ge 0) { $json.Substring($start) | ConvertFrom-Json | ForEach-Object { [ordered]@{ id = $_.id; name = $_.name; pending = [bool]$_.applied -eq $false } } })
} else {
    $answer.output = ($output | Select-Object -Last 40) -join "`n"
}
if ($Operation -eq 'add' -and $ok) {
    # --json ends the output with { migrationFile, metadataFile, snapshotFile }.
    $json = $output -join "`n"
    $files = $json.Substring($json.LastIndexOf('{')) | ConvertFrom-Json
    $answer.files = @($files.migrationFile, $files.metadataFile, $files.snapshotFile)
}
if (-not $ok) { $answer.error = "dotnet ef migrations $Operation failed; see output." }
Write-Answer $answer
