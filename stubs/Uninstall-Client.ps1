# Stand-in for the RedControl client's own uninstall script, which ships with the client package
# and is not in this repository. It removes the client's folder, named by REDCONTROL_CLIENT_DIR.
$clientDir = $env:REDCONTROL_CLIENT_DIR
if ([string]::IsNullOrEmpty($clientDir)) {
    [Console]::Error.WriteLine("REDCONTROL_CLIENT_DIR no está definido.")
    exit 1
}
if (-not (Test-Path -LiteralPath $clientDir -PathType Container)) {
    [Console]::Error.WriteLine("No existe la carpeta del cliente: $clientDir")
    exit 1
}
foreach ($item in Get-ChildItem -LiteralPath $clientDir -Force) {
    Remove-Item -LiteralPath $item.FullName -Recurse -Force
    Write-Output "Eliminado: $($item.Name)"
}
Remove-Item -LiteralPath $clientDir -Force
Write-Output "RedControl se desinstaló correctamente."
exit 0
