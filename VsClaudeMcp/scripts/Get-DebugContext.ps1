# get_debug_variable: evaluates a name or expression in the top frame.
param([Parameter(Mandatory)][string]$VariableName, [int]$VsProcessId = 0)
. (Join-Path $PSScriptRoot 'VsCommon.ps1')
$dte = Connect-Vs $VsProcessId
try {
    Invoke-Vs {
        $mode = [int]$dte.Debugger.CurrentMode
        if ($mode -ne 2) { Exit-Failure "The debugger is not paused (mode=$(Get-ModeName $mode)); expressions are evaluated in break mode." @{ debugMode = $mode } }
        $e = $dte.Debugger.GetExpression($VariableName, $true, 2000)
        if (-not $e.IsValidValue) { Exit-Failure "'$VariableName' could not be evaluated: $($e.Value)" }
        $members = @(foreach ($m in $e.DataMembers) { [ordered]@{ name = $m.Name; type = $m.Type; value = $m.Value } } ) | Select-Object -First 50
        Write-Answer ([ordered]@{ success = $true; name = $VariableName; type = $e.Type; value = $e.Value; members = @($members); bindingMethod = 'powershell' })
    }
} catch { Exit-Failure ("Could not evaluate '$VariableName': " + $_.Exception.Message) }
