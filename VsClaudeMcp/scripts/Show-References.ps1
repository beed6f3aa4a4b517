# find_references without the extension: shows Visual Studio's Find All References window at the
# position; the list itself stays in that window.
param([Parameter(Mandatory)][string]$FilePath, [Parameter(Mandatory)][int]$Line, [int]$Column = 1, [int]$VsProcessId = 0)
. (Join-Path $PSScriptRoot 'VsCommon.ps1')
$dte = Connect-Vs $VsProcessId
try {
    Invoke-Vs {
        $dte.ItemOperations.OpenFile($FilePath).Activate()
        $dte.ActiveDocument.Selection.MoveToLineAndOffset($Line, [Math]::Max(1, $Column))
        $dte.ExecuteCommand('Edit.FindAllReferences')
    }
    Write-Answer ([ordered]@{ success = $true; source = 'findAllReferencesWindow'; filePath = $FilePath; line = $Line; column = $Column
        note = 'Visual Studio shows the references in its Find All References window; without the extension no list is returned.'; bindingMethod = 'powershell' })
} catch { Exit-Failure ("Could not find references: " + $_.Exception.Message) }
