# clear_breakpoint: the breakpoints at a line, or every one in the file without a line.
param([Parameter(Mandatory)][string]$FilePath, [int]$Line = 0, [int]$VsProcessId = 0)
. (Join-Path $PSScriptRoot 'VsCommon.ps1')
$dte = Connect-Vs $VsProcessId
try {
    $removed = Invoke-Vs {
        $doomed = @($dte.Debugger.Breakpoints | Where-Object { $_.File -ieq $FilePath -and ($Line -le 0 -or $_.FileLine -eq $Line) })
        foreach ($b in $doomed) { $b.Delete() }
        $doomed.Count
    }
    Write-Answer ([ordered]@{ success = $true; filePath = $FilePath; line = $Line; removed = $removed; bindingMethod = 'powershell' })
} catch { Exit-Failure ("Could not clear breakpoints: " + $_.Exception.Message) }
