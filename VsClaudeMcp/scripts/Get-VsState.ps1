# vs_ping without the extension: Visual Studio's state as its automation object reports it.
param([int]$VsProcessId = 0)
. (Join-Path $PSScriptRoot 'VsCommon.ps1')
$onWindows = ($PSVersionTable.PSEdition -ne 'Core') -or $IsWindows
if (-not $onWindows) {
    Write-Answer ([ordered]@{ success = $false; ready = $false; summary = 'Not ready: Visual Studio is not reachable (its automation objects exist only on Windows).'; bindingMethod = 'powershell' })
    exit 0
}
try {
    if (-not ('VsRot' -as [type])) { Add-Type -TypeDefinition $script:VsRotSource }
    $dte = [VsRot]::Find($VsProcessId)
} catch { $dte = $null }
if ($null -eq $dte) {
    Write-Answer ([ordered]@{ success = $false; ready = $false; summary = 'Not ready: no running Visual Studio was found.'; bindingMethod = 'powershell' })
    exit 0
}
try {
    $state = Invoke-Vs {
        $open = [bool]$dte.Solution.IsOpen
        $projects = if ($open) { [int]$dte.Solution.Projects.Count } else { 0 }
        $build = $dte.Solution.SolutionBuild
        [ordered]@{
            open = $open
            path = if ($open) { $dte.Solution.FullName } else { $null }
            projects = $projects
            mode = [int]$dte.Debugger.CurrentMode
            buildState = switch ([int]$build.BuildState) { 2 { 'inProgress' } 3 { 'done' } default { 'notStarted' } }
            failed = [int]$build.LastBuildInfo
        }
    } -Seconds 5
    $ready = $state.open
    $summary = if ($ready) { "Ready: solution $([IO.Path]::GetFileName($state.path)) with $($state.projects) project(s). Debugger: $(Get-ModeName $state.mode)." } else { 'Not ready: no solution is open.' }
    Write-Answer ([ordered]@{
        success = $true; ready = $ready; summary = $summary
        solution = [ordered]@{ open = $state.open; path = $state.path; projectCount = $state.projects }
        debuggerMode = (Get-ModeName $state.mode)
        build = [ordered]@{ state = $state.buildState; failedProjects = $state.failed }
        modalDialogOpen = $false; uiThreadResponsive = $true; bindingMethod = 'powershell'
    })
} catch [System.TimeoutException] {
    Write-Answer ([ordered]@{ success = $true; ready = $false; summary = 'Not ready: Visual Studio refuses calls, which is what it does while a modal dialog is open.'; modalDialogOpen = $true; bindingMethod = 'powershell' })
} catch {
    Exit-Failure ("vs_ping could not read Visual Studio: " + $_.Exception.Message)
}
