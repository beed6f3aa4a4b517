# get_locals: every local of the top frame.
param([int]$VsProcessId = 0)
. (Join-Path $PSScriptRoot 'VsCommon.ps1')
$dte = Connect-Vs $VsProcessId
try {
    Invoke-Vs {
        $mode = [int]$dte.Debugger.CurrentMode
        if ($mode -ne 2) { Exit-Failure "The debugger is not paused (mode=$(Get-ModeName $mode)). Locals are only available in break mode." @{ debugMode = $mode } }
        $frame = $dte.Debugger.CurrentStackFrame
        $locals = @(foreach ($l in $frame.Locals) { [ordered]@{ name = $l.Name; type = $l.Type; value = $l.Value } })
        Write-Answer ([ordered]@{ success = $true; function = $frame.FunctionName; count = $locals.Count; locals = $locals; bindingMethod = 'powershell' })
    }
} catch { Exit-Failure ("Could not read the locals: " + $_.Exception.Message) }
