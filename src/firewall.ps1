param(
    [Parameter(Mandatory = $true)][ValidateSet('apply', 'disable')][string]$Action,
    [Parameter(Mandatory = $true)][string]$InputFile,
    [Parameter(Mandatory = $true)][string]$OutputFile,
    [Parameter(Mandatory = $true)][string]$ProgressFile,
    [Parameter(Mandatory = $true)][string]$CancelFile
)

$ErrorActionPreference = 'Stop'
$group = 'Region Guard'
$added = @()

function Save($path, $value)
{
    # The service reads these files while this script runs, so each is written to .tmp and then
    # moved over the file, as the service's own Save does.
    ConvertTo-Json -InputObject $value -Compress | Set-Content -LiteralPath ($path + '.tmp') -Encoding UTF8
    Move-Item -LiteralPath ($path + '.tmp') -Destination $path -Force
}

function Remove($names)
{
    # Remove-NetFirewallRule without a name would remove every rule of the machine.
    if ($names.Count -gt 0) { Remove-NetFirewallRule -Name $names }
}

try
{
    $policy = Get-Content -LiteralPath $InputFile -Raw | ConvertFrom-Json
    # A rule's name starts with its generation, so the rules of other policies can be told apart.
    $prefix = 'RegionGuard-' + $policy.generation + '-'
    $chunks = @($policy.chunks)
    if ($Action -eq 'apply')
    {
        for ($i = 0; $i -lt $chunks.Count; $i++)
        {
            if (Test-Path -LiteralPath $CancelFile) { throw 'The job was cancelled.' }
            foreach ($direction in 'Inbound', 'Outbound')
            {
                $name = $prefix + $i + '-' + $direction
                New-NetFirewallRule -Name $name -DisplayName $name -Group $group -Direction $direction `
                    -Action Block -RemoteAddress $chunks[$i] | Out-Null
                $added += $name
            }
            Save $ProgressFile @{ done = $i + 1; total = $chunks.Count }
        }
    }
    # The previous policy stays in force until the new one is complete.
    # On Windows, Get-NetFirewallRule -Group fails when the group has no rule.
    Remove @(Get-NetFirewallRule -Group $group -ErrorAction SilentlyContinue |
        Where-Object { -not $_.Name.StartsWith($prefix) } | ForEach-Object { $_.Name })
    Save $OutputFile @{ ok = $true; action = $Action; generation = $policy.generation;
        digest = $policy.digest; rules = $added.Count }
    exit 0
}
catch
{
    $message = $_.Exception.Message
    Remove $added
    Save $OutputFile @{ ok = $false; error = $message + ' The rules of this run were removed and the previous policy stays.' }
    exit 1
}
