# Takes the Talrimex tunnel down: WireGuard for Windows removes the talrimex-client service.
$wireguard = Join-Path $env:ProgramFiles "WireGuard\wireguard.exe"
& $wireguard /uninstalltunnelservice talrimex-client
