# edit_file without the extension: the edit is made in Visual Studio's editor (one undo unit) and
# the file saved by Visual Studio, keeping its encoding and line endings. Texts arrive as base64.
param([Parameter(Mandatory)][string]$FilePath, [string]$OldStringB64, [string]$NewStringB64, [switch]$ReplaceAll, [switch]$Regex,
      [int]$StartLine = 0, [int]$EndLine = -1, [string]$StartLineContainsB64, [string]$EndLineContainsB64, [int]$VsProcessId = 0)
. (Join-Path $PSScriptRoot 'VsCommon.ps1')
if (-not (Test-Path -LiteralPath $FilePath)) { Exit-Failure "'$FilePath' does not exist." }
$lineRange = $PSBoundParameters.ContainsKey('StartLine')
if ($lineRange -and -not $PSBoundParameters.ContainsKey('EndLine')) { $EndLine = $StartLine }
$dte = Connect-Vs $VsProcessId
try {
    $result = Invoke-Vs {
        $window = $dte.ItemOperations.OpenFile($FilePath)
        $text = $window.Document.Object('TextDocument')
        $all = $text.StartPoint.CreateEditPoint()
        $current = $all.GetText($text.EndPoint)
        $edit = Get-EditResult $current (ConvertFrom-B64 $OldStringB64) (ConvertFrom-B64 $NewStringB64) -ReplaceAll:$ReplaceAll -Regex:$Regex `
            -StartLine $StartLine -EndLine $EndLine -StartContains (ConvertFrom-B64 $StartLineContainsB64) -EndContains (ConvertFrom-B64 $EndLineContainsB64) -LineRange:$lineRange
        if ($edit.Error) { return $edit }
        $opened = -not $dte.UndoContext.IsOpen
        if ($opened) { $dte.UndoContext.Open('Claude edit_file', $false) }
        try { $all.ReplaceText($text.EndPoint, $edit.Text, 0) } finally { if ($opened) { $dte.UndoContext.Close() } }
        $edit.Saved = $true
        try { $window.Document.Save() } catch { $edit.Saved = $false }
        return $edit
    }
} catch [System.TimeoutException] {
    Exit-Failure 'Visual Studio is showing a modal dialog and refused the edit for 10s; the file was not changed. Ask the user to dismiss the dialog.' @{ vsBusy = $true }
} catch { Exit-Failure ("The edit failed: " + $_.Exception.Message) }
if ($result.Error) { Exit-Failure $result.Error }
$answer = [ordered]@{ success = $result.Saved; filePath = $FilePath; replacements = $result.Replacements; saved = $result.Saved; bindingMethod = 'powershell' }
if ($lineRange) { $answer.removedLineCount = $result.RemovedLines; $answer.firstRemovedLine = $result.FirstRemoved; $answer.lastRemovedLine = $result.LastRemoved }
if (-not $result.Saved) { $answer.bufferOnly = $true; $answer.error = 'The change is in the editor but could not be saved; ask the user to save the file.' }
Write-Answer $answer
