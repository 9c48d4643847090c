# Brings the Talrimex tunnel up: WireGuard for Windows installs it as a service, and names its
# adapter talrimex-client after the tunnel file, which comes from the network's operator.
$wireguard = Join-Path $env:ProgramFiles "WireGuard\wireguard.exe"
& $wireguard /installtunnelservice "C:\ProgramData\Talrimex\talrimex-client.conf"
