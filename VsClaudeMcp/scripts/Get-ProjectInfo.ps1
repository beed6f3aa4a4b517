# get_project_info without the extension: the solution overview.
param([int]$VsProcessId = 0)
. (Join-Path $PSScriptRoot 'VsCommon.ps1')
$dte = Connect-Vs $VsProcessId
try {
    Invoke-Vs {
        if (-not $dte.Solution.IsOpen) { Exit-Failure 'No solution is open in Visual Studio.' }
        $projects = foreach ($p in $dte.Solution.Projects) {
            if ($p.Kind -eq '{66A26720-8FB5-11D2-AA7E-00C04F688DDE}') { continue }   # solution folders
            [ordered]@{ name = $p.Name; uniqueName = $p.UniqueName; path = $p.FullName; kind = $p.Kind; language = $p.CodeModel.Language }
        }
        Write-Answer ([ordered]@{
            success = $true; solution = $dte.Solution.FullName
            startupProjects = @($dte.Solution.SolutionBuild.StartupProjects)
            projectCount = @($projects).Count; projects = @($projects); bindingMethod = 'powershell'
        })
    }
} catch { Exit-Failure ("Could not read the solution: " + $_.Exception.Message) }
