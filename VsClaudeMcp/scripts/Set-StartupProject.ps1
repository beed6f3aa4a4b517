# set_startup_project: a persistent change to the solution's startup project.
param([Parameter(Mandatory)][string]$Project, [int]$VsProcessId = 0)
. (Join-Path $PSScriptRoot 'VsCommon.ps1')
$dte = Connect-Vs $VsProcessId
try {
    Invoke-Vs {
        $previous = @($dte.Solution.SolutionBuild.StartupProjects)
        $match = @($dte.Solution.Projects | Where-Object { $_.Name -ieq $Project -or $_.UniqueName -ieq $Project -or $_.FullName -ieq $Project }) | Select-Object -First 1
        if (-not $match) { Exit-Failure "Project '$Project' not found in the solution." @{ available = @($dte.Solution.Projects | ForEach-Object { $_.Name }) } }
        $dte.Solution.SolutionBuild.StartupProjects = $match.UniqueName
        Write-Answer ([ordered]@{ success = $true; previous = $previous; current = @($dte.Solution.SolutionBuild.StartupProjects); bindingMethod = 'powershell' })
    }
} catch { Exit-Failure ("Could not set the startup project: " + $_.Exception.Message) }
