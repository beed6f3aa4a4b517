# wait_for_break without the extension: polls the debugger until break mode, the end of the
# session, or the timeout.
param([int]$TimeoutSeconds = 30, [int]$VsProcessId = 0)
. (Join-Path $PSScriptRoot 'VsCommon.ps1')
$TimeoutSeconds = [Math]::Min(300, [Math]::Max(1, $TimeoutSeconds))
$dte = Connect-Vs $VsProcessId
$clock = [Diagnostics.Stopwatch]::StartNew()
try {
    $start = [int](Invoke-Vs { $dte.Debugger.CurrentMode })
    while ($true) {
        $mode = [int](Invoke-Vs { $dte.Debugger.CurrentMode })
        $exited = $start -ne 1 -and $mode -eq 1
        if ($mode -eq 2 -or $exited -or $clock.Elapsed.TotalSeconds -ge $TimeoutSeconds) { break }
        Start-Sleep -Milliseconds 250
    }
    Write-Answer ([ordered]@{ success = $true; broke = $mode -eq 2; debuggeeExited = $exited; timedOut = -not ($mode -eq 2 -or $exited)
        debugMode = $mode; debugModeName = (Get-ModeName $mode); waitedMs = [int]$clock.ElapsedMilliseconds; waitMethod = 'poll'; bindingMethod = 'powershell' })
} catch { Exit-Failure ("Could not watch the debugger: " + $_.Exception.Message) }
