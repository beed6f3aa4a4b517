# start_debug and stop_debug: Debug.Start (optionally with a startup project and configuration)
# or Debug.StopDebugging, then the mode it reaches.
param([Parameter(Mandatory)][ValidateSet('Start', 'Stop')][string]$Action, [string]$Project, [string]$Configuration, [int]$VsProcessId = 0)
. (Join-Path $PSScriptRoot 'VsCommon.ps1')
$dte = Connect-Vs $VsProcessId
try {
    $before = [int](Invoke-Vs { $dte.Debugger.CurrentMode })
    if ($Action -eq 'Stop') {
        if ($before -ne 1) { Invoke-Vs { $dte.Debugger.Stop($false) } }
    } else {
        if ($before -ne 1) { Exit-Failure "A debug session is already active (mode=$(Get-ModeName $before)). Stop it first." @{ debugMode = $before } }
        Invoke-Vs {
            $dte.ExecuteCommand('File.SaveAll')
            if ($Configuration) { $dte.Solution.SolutionBuild.SolutionConfigurations.Item($Configuration).Activate() }
            if ($Project) {
                $match = @($dte.Solution.Projects | Where-Object { $_.Name -ieq $Project -or $_.UniqueName -ieq $Project }) | Select-Object -First 1
                if (-not $match) { Exit-Failure "Project '$Project' not found in the solution." }
                $dte.Solution.SolutionBuild.StartupProjects = $match.UniqueName
            }
            $dte.Debugger.Go($false)
        }
    }
    $deadline = [DateTime]::UtcNow.AddSeconds(45)
    do { Start-Sleep -Milliseconds 500; $after = [int](Invoke-Vs { $dte.Debugger.CurrentMode }) } while ((($Action -eq 'Start' -and $after -eq 1) -or ($Action -eq 'Stop' -and $after -ne 1)) -and [DateTime]::UtcNow -lt $deadline)
    $ok = if ($Action -eq 'Start') { $after -ne 1 } else { $after -eq 1 }
    $answer = [ordered]@{ success = $ok; action = $Action; debugModeBefore = $before; debugModeAfter = $after; debugModeName = (Get-ModeName $after); bindingMethod = 'powershell' }
    if (-not $ok -and $Action -eq 'Start') { $answer.error = 'The debugger stayed in design mode; the build probably failed (get_error_list says why).' }
    Write-Answer $answer
} catch { Exit-Failure ("$Action failed: " + $_.Exception.Message) }
