# ef_add_migration_pmc and ef_list_migrations_pmc: Add-Migration sent to Visual Studio's Package
# Manager Console and judged by the migration files that appear; the list reads the Migrations folder
# on disk, without Visual Studio.
param([Parameter(Mandatory)][ValidateSet('add', 'list')][string]$Operation, [string]$Name, [string]$Project, [string]$StartupProject,
      [string]$Context, [string]$OutputDir, [int]$TimeoutSeconds = 120, [int]$VsProcessId = 0)
. (Join-Path $PSScriptRoot 'VsCommon.ps1')
$TimeoutSeconds = [Math]::Min(600, [Math]::Max(5, $TimeoutSeconds))
$dte = $null
$proj = $null
if ($Operation -eq 'list') {
    $file = Find-Project (Find-Solution $null) $Project
    if ($file) { $proj = [pscustomobject]@{ Name = $file.BaseName; FullName = $file.FullName } }
} else { $dte = Connect-Vs $VsProcessId }
try {
    if ($dte) { $proj = Invoke-Vs { @($dte.Solution.Projects | Where-Object { $_.Name -ieq $Project -or $_.UniqueName -ieq $Project }) | Select-Object -First 1 } }
    if (-not $proj) { Exit-Failure "Project '$Project' not found in the solution." }
    $folder = Join-Path (Split-Path $proj.FullName) $(if ($OutputDir) { $OutputDir } else { 'Migrations' })
    if (Get-ChildItem -LiteralPath (Split-Path $proj.FullName) -Recurse -Filter *.edmx -ErrorAction SilentlyContinue | Select-Object -First 1) { Exit-Failure "$Project uses an EDMX model; migrations are Code-First only." }
    function Get-Migrations { @(if (Test-Path -LiteralPath $folder) { Get-ChildItem -LiteralPath $folder -Filter *.cs | Where-Object { $_.Name -notmatch '\.Designer\.cs$|ModelSnapshot\.cs$' } | Sort-Object Name }) }
    if ($Operation -eq 'list') {
        Write-Answer ([ordered]@{ success = $true; project = $proj.Name; folder = $folder; migrations = @(Get-Migrations | ForEach-Object { $_.BaseName }); pendingKnown = $false; bindingMethod = 'powershell' })
        exit 0
    }
    if (-not $Name) { Exit-Failure 'name is required.' }
    $before = @(Get-Migrations | ForEach-Object { $_.Name })
    $command = "Add-Migration $Name -ProjectName '$($proj.Name)'" + $(if ($StartupProject) { " -StartupProjectName '$StartupProject'" }) + $(if ($Context) { " -Context $Context" }) + $(if ($OutputDir) { " -OutputDir '$OutputDir'" })
    Invoke-Vs { $dte.ExecuteCommand('View.PackageManagerConsole', $command) }
    $deadline = [DateTime]::UtcNow.AddSeconds($TimeoutSeconds)
    do { Start-Sleep -Seconds 1; $new = @(Get-Migrations | Where-Object { $before -notcontains $_.Name -and $_.Name -like "*_$Name.cs" }) } while ($new.Count -eq 0 -and [DateTime]::UtcNow -lt $deadline)
    $answer = [ordered]@{ success = $new.Count -gt 0; project = $proj.Name; command = $command; files = @($new | ForEach-Object { $_.FullName }); judgedBy = 'file presence'; bindingMethod = 'powershell' }
    if ($new.Count -eq 0) { $answer.error = "No migration file for '$Name' appeared in $folder within ${TimeoutSeconds}s; the Package Manager Console says why." }
    Write-Answer $answer
} catch { Exit-Failure ("The Package Manager Console could not be driven: " + $_.Exception.Message) }
