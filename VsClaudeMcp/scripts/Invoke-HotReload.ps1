# hot_reload: saves every buffer, then applies the code changes to the running debuggee.
param([int]$VsProcessId = 0)
. (Join-Path $PSScriptRoot 'VsCommon.ps1')
$dte = Connect-Vs $VsProcessId
try {
    Invoke-Vs {
        $mode = [int]$dte.Debugger.CurrentMode
        if ($mode -eq 1) { Exit-Failure 'Hot Reload needs an active debug session (break or run mode).' @{ debugMode = $mode } }
        $dte.ExecuteCommand('File.SaveAll')
        $dte.ExecuteCommand('Debug.ApplyCodeChanges')
    }
    Write-Answer ([ordered]@{ success = $true; applied = $true; note = 'Visual Studio reports edits it cannot apply (rude edits) in its own bar.'; bindingMethod = 'powershell' })
} catch { Exit-Failure ("Hot Reload failed: " + $_.Exception.Message + ' If VS classified an edit as a rude edit, restart the debug session.') }
