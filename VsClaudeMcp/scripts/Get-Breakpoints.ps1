# list_breakpoints: every breakpoint with its file, line, condition and enabled state.
param([int]$VsProcessId = 0)
. (Join-Path $PSScriptRoot 'VsCommon.ps1')
$dte = Connect-Vs $VsProcessId
try {
    $list = Invoke-Vs { @($dte.Debugger.Breakpoints | ForEach-Object { [ordered]@{ file = $_.File; line = $_.FileLine; condition = $_.Condition; enabled = $_.Enabled } }) }
    Write-Answer ([ordered]@{ success = $true; count = @($list).Count; breakpoints = @($list); bindingMethod = 'powershell' })
} catch { Exit-Failure ("Could not list breakpoints: " + $_.Exception.Message) }
