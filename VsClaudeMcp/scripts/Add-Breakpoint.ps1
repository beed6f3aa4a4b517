# set_breakpoint: a line breakpoint, optionally conditional.
param([Parameter(Mandatory)][string]$FilePath, [Parameter(Mandatory)][int]$Line, [string]$Condition, [int]$VsProcessId = 0)
. (Join-Path $PSScriptRoot 'VsCommon.ps1')
$dte = Connect-Vs $VsProcessId
try {
    $added = Invoke-Vs { if ($Condition) { $dte.Debugger.Breakpoints.Add('', $FilePath, $Line, 1, $Condition) } else { $dte.Debugger.Breakpoints.Add('', $FilePath, $Line) } }
    Write-Answer ([ordered]@{ success = $true; filePath = $FilePath; line = $Line; condition = $Condition; added = @($added).Count; bindingMethod = 'powershell' })
} catch { Exit-Failure ("Could not set the breakpoint: " + $_.Exception.Message) }
