# format_document, organize_usings, remove_unused_usings: one of Visual Studio's edit commands on a
# file, which is then saved.
param([Parameter(Mandatory)][string]$FilePath, [Parameter(Mandatory)][string]$Command, [int]$VsProcessId = 0)
. (Join-Path $PSScriptRoot 'VsCommon.ps1')
if (-not (Test-Path -LiteralPath $FilePath)) { Exit-Failure "'$FilePath' does not exist." }
$dte = Connect-Vs $VsProcessId
try {
    Invoke-Vs {
        $window = $dte.ItemOperations.OpenFile($FilePath)
        $window.Activate()
        $dte.ExecuteCommand($Command)
        $window.Document.Save()
    }
    Write-Answer ([ordered]@{ success = $true; filePath = $FilePath; command = $Command; saved = $true; bindingMethod = 'powershell' })
} catch [System.TimeoutException] {
    Exit-Failure "Visual Studio is showing a modal dialog, so $Command could not run." @{ vsBusy = $true }
} catch { Exit-Failure ("$Command failed on '$FilePath': " + $_.Exception.Message) }
