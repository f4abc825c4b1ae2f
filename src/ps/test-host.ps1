# Tries a CIM session and a counter read on the host within -TimeoutSeconds and writes one JSON
# answer line for HostCollector.TestHost: ok, stage, error and what was learnt of the host.
param(
    [string]$ComputerName = '',
    [ValidateSet('Dcom', 'Wsman')][string]$Protocol = 'Dcom',
    [int]$TimeoutSeconds = 30
)
$r = [hashtable]::Synchronized(@{ ok = $false; stage = 'cim' })
# The probe runs in its own runspace, so a hanging DCOM / WinRM connect cannot outlast the limit.
$work = {
    param($r, $ComputerName, $Protocol, $TimeoutSeconds)
    $ErrorActionPreference = 'Stop'
    try {
        Import-Module CimCmdlets
        $a = @{ OperationTimeoutSec = $TimeoutSeconds }
        if ($ComputerName) {
            $a.ComputerName = $ComputerName
            $a.SessionOption = New-CimSessionOption -Protocol $Protocol
            if ($env:HOST_USER) {
                $pw = ConvertTo-SecureString $env:HOST_PASSWORD -AsPlainText -Force
                $a.Credential = New-Object System.Management.Automation.PSCredential($env:HOST_USER, $pw)
            }
        }
        $s = New-CimSession @a
        $cs = @(Get-CimInstance -CimSession $s -ClassName Win32_ComputerSystem)[0]
        $os = @(Get-CimInstance -CimSession $s -ClassName Win32_OperatingSystem)[0]
        $r.computerName = $cs.Name
        $r.os = $os.Caption
        $r.logicalProcessors = [int]$cs.NumberOfLogicalProcessors
        $r.totalMemoryMB = [math]::Round($cs.TotalPhysicalMemory / 1MB)
        $r.stage = 'counters'
        $c = @(Get-CimInstance -CimSession $s -ClassName Win32_PerfFormattedData_PerfOS_Processor -Filter "Name='_Total'")
        if (-not $c.Count) { throw 'No processor counters could be read (performance counters disabled or damaged).' }
        $r.stage = 'done'
        $r.ok = $true
    } catch { $r.error = $_.Exception.Message }
}
$ps = [powershell]::Create().AddScript($work).AddArgument($r).AddArgument($ComputerName).AddArgument($Protocol).AddArgument($TimeoutSeconds)
$h = $ps.BeginInvoke()
if (-not $h.AsyncWaitHandle.WaitOne($TimeoutSeconds * 1000)) { $r.error = "No answer within $TimeoutSeconds s" }
$o = [ordered]@{}
foreach ($k in 'ok', 'stage', 'error', 'computerName', 'os', 'logicalProcessors', 'totalMemoryMB') { if ($r.ContainsKey($k)) { $o[$k] = $r[$k] } }
[Console]::Out.WriteLine((ConvertTo-Json $o -Compress))
[Console]::Out.Flush()
# Exit at once: a probe still hanging in its runspace would otherwise keep the process alive.
[Environment]::Exit([int](-not $o.ok))
