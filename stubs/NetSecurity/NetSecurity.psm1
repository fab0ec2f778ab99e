# Stand-in for Windows Firewall's NetSecurity module, which Linux lacks: the three cmdlets with
# only the parameters firewall.ps1 passes. The rules are kept in one JSON file, NETSECURITY_RULES
# or netsecurity-rules.json in the temp folder, so that a run can be inspected.

function Store
{
    if ($env:NETSECURITY_RULES) { $env:NETSECURITY_RULES }
    else { Join-Path ([IO.Path]::GetTempPath()) 'netsecurity-rules.json' }
}

function Rules
{
    if (Test-Path -LiteralPath (Store)) { @(Get-Content -LiteralPath (Store) -Raw | ConvertFrom-Json) }
}

function Keep($rules)
{
    ConvertTo-Json -InputObject @($rules) | Set-Content -LiteralPath (Store)
}

function New-NetFirewallRule
{
    param([string]$Name, [string]$DisplayName, [string]$Group, [string]$Direction, [string]$Action,
        [string[]]$RemoteAddress)
    Keep (@(Rules) + [pscustomobject]@{ Name = $Name; DisplayName = $DisplayName; Group = $Group;
        Direction = $Direction; Action = $Action; RemoteAddress = $RemoteAddress })
}

function Get-NetFirewallRule
{
    [CmdletBinding()]
    param([string]$Group)
    $found = @(Rules | Where-Object { $_.Group -eq $Group })
    if ($found.Count -eq 0) { Write-Error "No rule in the group '$Group'." }
    $found
}

function Remove-NetFirewallRule
{
    param([string[]]$Name)
    Keep @(Rules | Where-Object { $Name -notcontains $_.Name })
}
