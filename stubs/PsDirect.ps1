# A plain stand-in for Hyper-V PowerShell Direct, which cannot be had off a Hyper-V host; its
# "guest" is this machine. Loaded into a host runspace (InitialSessionState.StartupScripts), it
# defines functions, which take precedence over the remoting cmdlets, for only the parameters that
# the library passes.

$script:PsDirectSessions = @{}

# Records one session under its name and outputs it.
function New-PSSession
{
    param([string]$Name, [Guid]$VmId, [PSCredential]$Credential)

    $session = [PSCustomObject]@{ Name = $Name; VmId = $VmId; UserName = $Credential.UserName }
    $script:PsDirectSessions[$Name] = $session
    $session
}

# Gives the recorded session, an error where there is none.
function Get-PSSession
{
    param([string]$Name)

    if (-not $script:PsDirectSessions.ContainsKey($Name))
    {
        Write-Error "No PowerShell Direct session named '$Name'"
        return
    }
    $script:PsDirectSessions[$Name]
}

# Forgets the session.
function Remove-PSSession
{
    param([string]$Name)

    $script:PsDirectSessions.Remove($Name)
}

# Runs the block here; a missing session fails the binding.
function Invoke-Command
{
    param([Parameter(Mandatory = $true)]$Session, [ScriptBlock]$ScriptBlock)

    & $ScriptBlock
}

# Copies here, to or from a session that must be given.
function Copy-Item
{
    param(
        [string]$LiteralPath,
        [string]$Destination,
        [Parameter(Mandatory = $true, ParameterSetName = 'To')]$ToSession,
        [Parameter(Mandatory = $true, ParameterSetName = 'From')]$FromSession)

    Microsoft.PowerShell.Management\Copy-Item -LiteralPath $LiteralPath -Destination $Destination
}
