# remove_file_from_project: an old-style project unlists it (and deletes it on request); an
# SDK-style project can only drop it by deleting it.
param([Parameter(Mandatory)][string]$FilePath, [string]$ProjectName, [switch]$DeleteFromDisk, [int]$VsProcessId = 0)
. (Join-Path $PSScriptRoot 'VsCommon.ps1')
$dte = Connect-Vs $VsProcessId
try {
    Invoke-Vs {
        $item = $dte.Solution.FindProjectItem($FilePath)
        if ($null -eq $item) { Exit-Failure "'$FilePath' is not part of any project in the solution." }
        $project = $item.ContainingProject
        if ($ProjectName -and $project.Name -ine $ProjectName -and $project.UniqueName -ine $ProjectName) { Exit-Failure "'$FilePath' belongs to $($project.Name), not $ProjectName." }
        $sdk = (Get-Content -LiteralPath $project.FullName -Raw) -match '<Project\s+Sdk\s*='
        if ($sdk -and -not $DeleteFromDisk) { Exit-Failure "$($project.Name) is SDK-style: it includes every file in its folder, so the file can only be dropped by deleting it (delete_from_disk=true)." @{ sdkStyle = $true } }
        if ($DeleteFromDisk) { $item.Delete() } else { $item.Remove() }
        $project.Save()
        Write-Answer ([ordered]@{ success = $true; project = $project.Name; filePath = $FilePath; deleted = [bool]$DeleteFromDisk; sdkStyle = $sdk; bindingMethod = 'powershell' })
    }
} catch { Exit-Failure ("Could not remove the file: " + $_.Exception.Message) }
