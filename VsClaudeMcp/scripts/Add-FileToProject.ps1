# add_file_to_project: an SDK-style project already globs the file in; an old-style one gets it
# through Visual Studio's project system, which reports the item type it chose.
param([Parameter(Mandatory)][string]$FilePath, [string]$ProjectName, [int]$VsProcessId = 0)
. (Join-Path $PSScriptRoot 'VsCommon.ps1')
if (-not (Test-Path -LiteralPath $FilePath)) { Exit-Failure "'$FilePath' does not exist." }
$dte = Connect-Vs $VsProcessId
try {
    Invoke-Vs {
        $projects = @($dte.Solution.Projects | Where-Object { $_.FullName })
        $project = if ($ProjectName) { $projects | Where-Object { $_.Name -ieq $ProjectName -or $_.UniqueName -ieq $ProjectName } | Select-Object -First 1 }
                   else { $projects | Where-Object { $FilePath.StartsWith((Split-Path $_.FullName) + [IO.Path]::DirectorySeparatorChar, 'OrdinalIgnoreCase') } | Sort-Object { $_.FullName.Length } -Descending | Select-Object -First 1 }
        if (-not $project) { Exit-Failure "No project matches '$ProjectName$(if (-not $ProjectName) { "the file's folder" })'." @{ projects = @($projects | ForEach-Object { $_.Name }) } }
        $sdk = (Get-Content -LiteralPath $project.FullName -Raw) -match '<Project\s+Sdk\s*='
        if ($sdk -and $FilePath.StartsWith((Split-Path $project.FullName), 'OrdinalIgnoreCase')) {
            $type = switch ([IO.Path]::GetExtension($FilePath).ToLowerInvariant()) { '.cs' { 'Compile' } '.vb' { 'Compile' } '.resx' { 'EmbeddedResource' } '.cshtml' { 'Content' } '.razor' { 'Content' } default { 'None' } }
            Write-Answer ([ordered]@{ success = $true; project = $project.Name; sdkStyle = $true; added = $false; itemType = $type; itemTypeInferred = $true
                note = 'SDK-style projects include files in their folder by glob; nothing was changed.'; bindingMethod = 'powershell' })
            return
        }
        $item = $project.ProjectItems.AddFromFile($FilePath)
        $project.Save()
        Write-Answer ([ordered]@{ success = $true; project = $project.Name; sdkStyle = $false; added = $true; itemType = "$($item.Properties.Item('ItemType').Value)"; itemTypeInferred = $false; bindingMethod = 'powershell' })
    }
} catch { Exit-Failure ("Could not add the file: " + $_.Exception.Message) }
