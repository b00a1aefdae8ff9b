# Installs a newer release from the feed named in current.json, then, unless -UpdateOnly, starts
# the current release's ElroVia.exe --gui. Any failure stops the script with a non-zero exit code.
param([switch]$UpdateOnly)
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
$root = $env:DORVIRO_INSTALL_ROOT
if (-not $root) { $root = Split-Path -Parent $PSScriptRoot }
$configPath = Join-Path $root 'current.json'
$config = [IO.File]::ReadAllText($configPath) | ConvertFrom-Json
$latest = [version](Invoke-RestMethod -UseBasicParsing ($config.feed + 'latest.json')).version
if ($latest -gt [version]$config.version) {
    # DORVIRO.exe shows the version of this exact line in its window.
    Write-Output "DORVIRO: downloading $latest..."
    $zip = Join-Path ([IO.Path]::GetTempPath()) ("dorviro-" + [guid]::NewGuid() + ".zip")
    try {
        Invoke-WebRequest -UseBasicParsing ($config.feed + "$latest.zip") -OutFile $zip
        Expand-Archive -Path $zip -DestinationPath (Join-Path (Join-Path $root 'releases') "$latest") -Force
    }
    finally { Remove-Item $zip -ErrorAction SilentlyContinue }
    $config.version = "$latest"
    [IO.File]::WriteAllText($configPath, ($config | ConvertTo-Json))
}
if (-not $UpdateOnly) {
    $release = Join-Path (Join-Path $root 'releases') $config.version
    Start-Process -FilePath (Join-Path $release 'ElroVia.exe') -ArgumentList '--gui' -WorkingDirectory $release
}
