# get_debug_state: the debugger's mode, the last break reason, and where it is paused.
param([int]$VsProcessId = 0)
. (Join-Path $PSScriptRoot 'VsCommon.ps1')
$dte = Connect-Vs $VsProcessId
try {
    Invoke-Vs {
        $dbg = $dte.Debugger
        $mode = [int]$dbg.CurrentMode
        $answer = [ordered]@{ success = $true; debugMode = $mode; debugModeName = (Get-ModeName $mode); lastBreakReason = "$($dbg.LastBreakReason)"; bindingMethod = 'powershell' }
        if ($mode -eq 2 -and $dbg.CurrentStackFrame) {
            $answer.currentFrame = [ordered]@{ function = $dbg.CurrentStackFrame.FunctionName; module = $dbg.CurrentStackFrame.Module }
            try { $e = $dbg.GetExpression('$exception', $false, 100); if ($e.IsValidValue) { $answer.exception = [ordered]@{ type = $e.Type; value = $e.Value } } } catch { }
        }
        Write-Answer $answer
    }
} catch { Exit-Failure ("Could not read the debugger: " + $_.Exception.Message) }
