# Deferred removal of the installer, started by InstallationFileService.PrepareSelfRemoval at the
# end of an uninstall. Runs in Windows PowerShell 5.1 and in PowerShell 7.
param(
    [string]$Root,
    [string]$Token,
    [int]$ParentId,
    [long]$ParentStartedUtcTicks
)

# Waits for the installer that scheduled the removal. A PID reused by another process has another
# start time and is not waited for; runtimes round a start time differently, so a second is allowed.
$parent = Get-Process -Id $ParentId -ErrorAction SilentlyContinue
if ($parent -and [Math]::Abs($parent.StartTime.ToUniversalTime().Ticks - $ParentStartedUtcTicks) -lt [TimeSpan]::TicksPerSecond) {
    $parent.WaitForExit()
}

# An install started since then deletes the marker, so the removal goes ahead only while the marker
# still holds this token.
$marker = Join-Path $Root '.uninstall.pending'
if (-not (Test-Path -LiteralPath $marker -PathType Leaf)) { return }
if ((Get-Content -LiteralPath $marker -Raw) -ne $Token) { return }

Remove-Item -LiteralPath (Join-Path $Root 'SeltaFen.exe') -Force -ErrorAction SilentlyContinue
Remove-Item -LiteralPath $marker -Force
# A kept Data folder keeps the root.
if (-not (Get-ChildItem -LiteralPath $Root -Force)) { Remove-Item -LiteralPath $Root -Force }
