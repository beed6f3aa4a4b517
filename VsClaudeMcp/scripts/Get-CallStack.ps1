# get_call_stack: the current thread's frames while paused; frames[0] is where it stopped.
param([int]$Limit = 50, [int]$VsProcessId = 0)
. (Join-Path $PSScriptRoot 'VsCommon.ps1')
$dte = Connect-Vs $VsProcessId
try {
    Invoke-Vs {
        $mode = [int]$dte.Debugger.CurrentMode
        if ($mode -ne 2) { Exit-Failure "The debugger is not paused (mode=$(Get-ModeName $mode)). The call stack is only available in break mode." @{ debugMode = $mode } }
        $all = @($dte.Debugger.CurrentThread.StackFrames)
        $frames = for ($i = 0; $i -lt [Math]::Min($all.Count, [Math]::Max(1, $Limit)); $i++) {
            $f = $all[$i]
            [ordered]@{ index = $i; function = $f.FunctionName; module = $f.Module; language = $f.Language; locals = @($f.Locals).Count; arguments = @($f.Arguments).Count }
        }
        Write-Answer ([ordered]@{ success = $true; frameCount = $all.Count; returnedCount = @($frames).Count; frames = @($frames); bindingMethod = 'powershell' })
    }
} catch { Exit-Failure ("Could not read the call stack: " + $_.Exception.Message) }
