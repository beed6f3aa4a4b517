# debug_continue, debug_step_over/into/out, debug_break: one debugger command, then the mode after it.
param([Parameter(Mandatory)][ValidateSet('Continue', 'StepOver', 'StepInto', 'StepOut', 'Break')][string]$Command, [int]$VsProcessId = 0)
. (Join-Path $PSScriptRoot 'VsCommon.ps1')
$dte = Connect-Vs $VsProcessId
try {
    $before = [int](Invoke-Vs { $dte.Debugger.CurrentMode })
    if ($Command -eq 'Break' -and $before -ne 3) { Exit-Failure "The debugger must be running to break. Current mode: $(Get-ModeName $before)." @{ debugMode = $before } }
    if ($Command -ne 'Break' -and $before -ne 2) { Exit-Failure "The debugger must be paused at a breakpoint to $Command. Current mode: $(Get-ModeName $before)." @{ debugMode = $before } }
    Invoke-Vs {
        switch ($Command) {
            'Continue' { $dte.Debugger.Go($false) }
            'StepOver' { $dte.Debugger.StepOver($false) }
            'StepInto' { $dte.Debugger.StepInto($false) }
            'StepOut' { $dte.Debugger.StepOut($false) }
            'Break' { $dte.Debugger.Break($false) }
        }
    }
    $deadline = [DateTime]::UtcNow.AddSeconds(3)
    do { Start-Sleep -Milliseconds 200; $after = [int](Invoke-Vs { $dte.Debugger.CurrentMode }) } while ($after -eq 3 -and $Command -ne 'Continue' -and [DateTime]::UtcNow -lt $deadline)
    Write-Answer ([ordered]@{ success = $true; command = $Command; debugModeBefore = $before; debugModeAfter = $after; debugModeName = (Get-ModeName $after); bindingMethod = 'powershell' })
} catch { Exit-Failure ("$Command failed: " + $_.Exception.Message) }
