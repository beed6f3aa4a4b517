# navigate_to: opens a file and puts the caret on a line.
param([Parameter(Mandatory)][string]$FilePath, [int]$Line = 0, [int]$Column = 1, [int]$VsProcessId = 0)
. (Join-Path $PSScriptRoot 'VsCommon.ps1')
if (-not (Test-Path -LiteralPath $FilePath)) { Exit-Failure "'$FilePath' does not exist." }
$dte = Connect-Vs $VsProcessId
try {
    Invoke-Vs {
        $window = $dte.ItemOperations.OpenFile($FilePath)
        $window.Activate()
        if ($Line -gt 0) { $dte.ActiveDocument.Selection.MoveToLineAndOffset($Line, [Math]::Max(1, $Column)) }
    }
    Write-Answer ([ordered]@{ success = $true; filePath = $FilePath; line = $Line; column = $Column; bindingMethod = 'powershell' })
} catch { Exit-Failure ("Could not open '$FilePath': " + $_.Exception.Message) }
