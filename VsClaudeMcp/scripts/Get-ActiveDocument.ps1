# get_active_document: the focused document, its caret and its project.
param([int]$VsProcessId = 0)
. (Join-Path $PSScriptRoot 'VsCommon.ps1')
$dte = Connect-Vs $VsProcessId
try {
    Invoke-Vs {
        $doc = $dte.ActiveDocument
        if ($null -eq $doc) { Exit-Failure 'No document is active in Visual Studio.' }
        $sel = $doc.Selection
        Write-Answer ([ordered]@{
            success = $true; filePath = $doc.FullName; language = $doc.Language; dirty = -not $doc.Saved
            line = $sel.ActivePoint.Line; column = $sel.ActivePoint.DisplayColumn
            project = $doc.ProjectItem.ContainingProject.Name; bindingMethod = 'powershell'
        })
    }
} catch { Exit-Failure ("Could not read the active document: " + $_.Exception.Message) }
