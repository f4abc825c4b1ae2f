# Samples this (or a remote) Windows host's counters over CIM and writes JSON lines for HostCollector:
# one {"type":"info"} line, then one {"type":"sample"} line per interval.
param(
    [int]$IntervalSeconds = 5,
    [string]$ComputerName = '',
    [ValidateSet('Dcom', 'Wsman')][string]$Protocol = 'Dcom'
)
$ErrorActionPreference = 'Stop'

function Write-Line($o) {
    [Console]::Out.WriteLine((ConvertTo-Json $o -Compress -Depth 5))
    [Console]::Out.Flush()
}

function Q([string]$Class, [string]$Filter) {
    $a = @{ CimSession = $session; ClassName = $Class }
    if ($Filter) { $a.Filter = $Filter }
    Get-CimInstance @a
}

# Largest non-null value of one key over the volume entries, or null when none has it.
function Get-Max($list, [string]$Key) {
    $x = @($list | ForEach-Object { $_[$Key] } | Where-Object { $null -ne $_ })
    if ($x.Count) { ($x | Measure-Object -Maximum).Maximum } else { $null }
}

# Avg. Disk sec/Read|Write in ms between two raw readings; the raw counters are 32-bit and wrap.
function Get-Ms($r, $p, [string]$Name) {
    $db = [double]$r."$($Name)_Base" - $p."$($Name)_Base"
    if ($db -lt 0) { $db += 4294967296 }
    if ($db -eq 0) { return 0 }
    $dn = [double]$r.$Name - $p.$Name
    if ($dn -lt 0) { $dn += 4294967296 }
    [math]::Round(1000 * $dn / $r.Frequency_PerfTime / $db, 2)
}

try {
    $a = @{}
    if ($ComputerName) {
        $a.ComputerName = $ComputerName
        $a.SessionOption = New-CimSessionOption -Protocol $Protocol
        if ($env:HOST_USER) {
            $pw = ConvertTo-SecureString $env:HOST_PASSWORD -AsPlainText -Force
            $a.Credential = New-Object System.Management.Automation.PSCredential($env:HOST_USER, $pw)
        }
    }
    $session = New-CimSession @a
    $cs = @(Q Win32_ComputerSystem)[0]
    $os = @(Q Win32_OperatingSystem)[0]
    $cores = [int]$cs.NumberOfLogicalProcessors
    $div = [math]::Max(1, $cores)
    Write-Line ([ordered]@{ type = 'info'; computerName = $cs.Name; osCaption = $os.Caption; osVersion = $os.Version
        logicalProcessors = $cores; totalMemoryMB = [math]::Round($cs.TotalPhysicalMemory / 1MB) })
} catch {
    Write-Line @{ type = 'fatal'; error = $_.Exception.Message }
    exit 1
}

$prev = @{}   # raw LogicalDisk readings of the previous sample, by volume
function Get-Sample {
    $v = [ordered]@{}
    $cpu = Q Win32_PerfFormattedData_PerfOS_Processor
    $t = $cpu | Where-Object Name -eq '_Total'
    $v.host_cpu_total = [double]$t.PercentProcessorTime
    $each = $cpu | Where-Object Name -ne '_Total' | Measure-Object PercentProcessorTime -Maximum -Minimum
    $procs = Q Win32_PerfFormattedData_PerfProc_Process | Where-Object { $_.Name -ne '_Total' -and $_.Name -ne 'Idle' }
    # Process % is per core (up to cores x 100); divided so it compares with the host total.
    $v.host_sqlservr_cpu = [math]::Round([double]($procs | Where-Object Name -like 'sqlservr*' | Measure-Object PercentProcessorTime -Sum).Sum / $div, 1)
    $v.host_cpu_privileged = [double]$t.PercentPrivilegedTime
    $v.host_cpu_dpc = [double]$t.PercentDPCTime
    $v.host_cpu_interrupt = [double]$t.PercentInterruptTime
    $s = @(Q Win32_PerfFormattedData_PerfOS_System)[0]
    $v.host_queue_length = [double]$s.ProcessorQueueLength
    $v.host_ctx_switches = [double]$s.ContextSwitchesPersec
    $v.host_core_max = $each.Maximum
    $v.host_core_min = $each.Minimum
    # Processor Information is missing on old systems; the frequency is then left null.
    try { $pi = @(Q Win32_PerfFormattedData_Counters_ProcessorInformation "Name='_Total'") } catch { $pi = @() }
    $v.host_max_freq_pct = if ($pi.Count) { [double]$pi[0].PercentofMaximumFrequency } else { $null }
    $m = @(Q Win32_PerfFormattedData_PerfOS_Memory)[0]
    $v.host_available_mb = [double]$m.AvailableMBytes
    $v.host_cache_mb = [math]::Round($m.CacheBytes / 1MB, 1)
    $v.host_modified_mb = [math]::Round($m.ModifiedPageListBytes / 1MB, 1)
    $v.host_pool_paged_mb = [math]::Round($m.PoolPagedBytes / 1MB, 1)
    $v.host_pool_nonpaged_mb = [math]::Round($m.PoolNonpagedBytes / 1MB, 1)
    $v.host_pages_input = [double]$m.PagesInputPersec
    $pf = @(Q Win32_PerfFormattedData_PerfOS_PagingFile "Name='_Total'")
    $v.host_pagefile_pct = if ($pf.Count) { [double]$pf[0].PercentUsage } else { $null }
    $v.host_committed_mb = [math]::Round($m.CommittedBytes / 1MB, 1)
    $v.host_committed_pct = [double]$m.PercentCommittedBytesInUse

    $disks = Q Win32_PerfFormattedData_PerfDisk_LogicalDisk
    $dt = $disks | Where-Object Name -eq '_Total'
    $v.host_disk_read_mbs = [math]::Round($dt.DiskReadBytesPersec / 1MB, 2)
    $v.host_disk_write_mbs = [math]::Round($dt.DiskWriteBytesPersec / 1MB, 2)
    # The formatted latency and queue properties are whole numbers (0 s), so they come from raw deltas.
    $raw = @{}
    foreach ($r in Q Win32_PerfRawData_PerfDisk_LogicalDisk) { $raw[$r.Name] = $r }
    # Drive letters only: letterless system and recovery partitions would raise false free-space alarms.
    $vols = @()
    foreach ($d in $disks | Where-Object Name -match '^[A-Z]:$') {
        $vol = [ordered]@{ name = $d.Name; freePct = [double]$d.PercentFreeSpace; freeGB = [math]::Round($d.FreeMegabytes / 1024, 1)
            busyPct = [math]::Max(0, 100 - [double]$d.PercentIdleTime); readMs = $null; writeMs = $null; queue = $null }
        $r = $raw[$d.Name]; $p = $prev[$d.Name]
        if ($r -and $p) {
            $vol.readMs = Get-Ms $r $p 'AvgDisksecPerRead'
            $vol.writeMs = Get-Ms $r $p 'AvgDisksecPerWrite'
            $ts = [double]$r.Timestamp_Sys100NS - $p.Timestamp_Sys100NS
            if ($ts -gt 0) { $vol.queue = [math]::Round(([double]$r.AvgDiskQueueLength - $p.AvgDiskQueueLength) / $ts, 2) }
        }
        if ($r) { $prev[$d.Name] = $r }
        $vols += $vol
    }
    $v.host_disk_read_ms_max = Get-Max $vols 'readMs'
    $v.host_disk_write_ms_max = Get-Max $vols 'writeMs'
    $v.host_disk_queue_max = Get-Max $vols 'queue'
    $v.host_disk_busy_max = Get-Max $vols 'busyPct'
    $v.host_disk_free_pct_min = if ($vols.Count) { ($disks | Where-Object Name -match '^[A-Z]:$' | Measure-Object PercentFreeSpace -Minimum).Minimum } else { $null }

    $topCpu = @($procs | Sort-Object PercentProcessorTime -Descending | Select-Object -First 5 | ForEach-Object {
        [ordered]@{ name = $_.Name; cpuPct = [math]::Round($_.PercentProcessorTime / $div, 1) } })
    $topMem = @($procs | Sort-Object PrivateBytes -Descending | Select-Object -First 5 | ForEach-Object {
        [ordered]@{ name = $_.Name; privateMB = [math]::Round($_.PrivateBytes / 1MB, 1) } })
    [ordered]@{ type = 'sample'; values = $v; topCpu = $topCpu; topMem = $topMem; volumes = $vols }
}

# Formatted rates need an earlier query of the same class and disk latencies an earlier raw
# reading, so a first sample is taken and dropped.
try { $null = Get-Sample } catch { }
$sw = [Diagnostics.Stopwatch]::StartNew()
while ($true) {
    $wait = $IntervalSeconds * 1000 - $sw.ElapsedMilliseconds
    if ($wait -gt 0) { Start-Sleep -Milliseconds $wait }
    $sw.Restart()
    try { Write-Line (Get-Sample) } catch { Write-Line @{ type = 'error'; error = $_.Exception.Message } }
}
