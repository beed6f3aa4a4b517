# get_file_diagnostics without the extension: builds the project that holds the file and keeps the
# diagnostics for that file (or the whole project).
param([Parameter(Mandatory)][string]$FilePath, [string]$Configuration = 'Debug', [switch]$IncludeAllProjectErrors, [switch]$IncludeWarnings,
      [int]$Limit = 0, [int]$VsProcessId = 0)
. (Join-Path $PSScriptRoot 'VsCommon.ps1')
$full = [IO.Path]::GetFullPath($FilePath)
$dir = Split-Path $full
$project = $null
while ($dir -and -not $project) {
    $project = Get-ChildItem -LiteralPath $dir -File -Include *.csproj, *.vbproj, *.fsproj -ErrorAction SilentlyContinue | Select-Object -First 1
    if (-not $project) { $project = Get-ChildItem -Path (Join-Path $dir '*') -File -Include *.csproj, *.vbproj, *.fsproj -ErrorAction SilentlyContinue | Select-Object -First 1 }
    $dir = Split-Path $dir
}
if (-not $project) { Exit-Failure "No project file was found above '$FilePath'." @{ source = 'msbuild' } }
$started = [Diagnostics.Stopwatch]::StartNew()
$output = @(& dotnet build $project.FullName -c $Configuration -nologo '-clp:NoSummary' 2>&1 | ForEach-Object { "$_" })
$all = ConvertFrom-BuildOutput $output
$items = @($all | Where-Object { $IncludeAllProjectErrors -or [IO.Path]::GetFullPath($_.file) -ieq $full })
$answer = Format-Diagnostics $items -IncludeWarnings:$IncludeWarnings -Limit $Limit -Source 'msbuild'
$answer.filePath = $FilePath
$answer.project = $project.BaseName
$answer.scope = if ($IncludeAllProjectErrors) { 'project' } else { 'file' }
$answer.durationMs = [int]$started.ElapsedMilliseconds
Write-Answer $answer
