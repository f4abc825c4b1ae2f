/*
 * Rates a fixed playbook of server memory, external memory, CPU and disk I/O bottleneck patterns
 * from recent performance samples. EvaluateAll cuts the sample history down to the assessment
 * window and hands that Window to Memory, External, Cpu and Disk, which read averages, extremes,
 * first and last values per counter key. Each signal is a three-valued comparison built from the
 * null-aware helpers, so a counter that was never collected yields null instead of false. Result
 * then rates each pattern, and each group returns its ratings as a JSON array under its own key in
 * the final object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace SqlPerfMonitor.Core;

/// <summary>
/// Bottleneck playbook: evaluates the patterns for server memory, CPU and disk I/O
/// over an assessment window of the collected samples (AppConfig.Sampling.AssessmentWindowMinutes).
///
/// A signal value is true/false when enough samples are available. It stays null when the
/// counters needed for it were not collected. A pattern is rated from its signals:
///   unknown    fewer than 2 signals could be evaluated
///   match      all evaluated signals true
///   possible   at least half of the evaluated signals true
///   no         fewer
/// </summary>
public static class Patterns
{
	// --- null-aware helpers: null means "value unknown" ---
	static bool? Gt(double? a, double? b) => a is not null && b is not null ? a > b : null;
	/// <summary>
	/// Like Gt, each comparison returns null when either side is null, so a missing counter or a
	/// null threshold makes the signal unknown rather than false.
	/// </summary>
	static bool? Lt(double? a, double? b) => a is not null && b is not null ? a < b : null;
	static bool? Ge(double? a, double? b) => a is not null && b is not null ? a >= b : null;
	static bool? Le(double? a, double? b) => a is not null && b is not null ? a <= b : null;
	/// <summary>
	/// Values within 1e-9 of zero count as zero, so averaged counters with floating-point noise
	/// still pass "none present" checks.
	/// </summary>
	static bool? Eq0(double? a) => a is not null ? a == 0 || Math.Abs(a.Value) < 1e-9 : null;
	/// <summary>
	/// Three-valued OR: one true operand wins even if others are null, all false gives false, and
	/// anything else is null; e.g. Or(null, false) is null, Or(null, true) is true.
	/// </summary>
	static bool? Or(params bool?[] xs) => xs.Any(x => x == true) ? true : xs.All(x => x == false) ? false : (bool?)null;
	/// <summary>
	/// Three-valued AND, the mirror of Or: one false operand gives false, all true gives true,
	/// otherwise null.
	/// </summary>
	static bool? And(params bool?[] xs) => xs.Any(x => x == false) ? false : xs.All(x => x == true) ? true : (bool?)null;

	/// <summary>Decreasing by more than pct percent (first → last).</summary>
	static bool? Decreasing(Window w, string k, double pct = 2)
	{
		// First and Last skip samples without the key, so they compare the earliest and latest
		// samples that actually carry a value.
		var first = w.First(k); var last = w.Last(k);
		// A first value of zero would divide by zero below, so it returns unknown; e.g. first
		// 1000, last 970 gives a change of 3 %, which exceeds the default 2 and returns true.
		if (first is null or 0 || last is null) return null;
		double change = 100.0 * (first.Value - last.Value) / first.Value;
		return change > pct;
	}

	/// <summary>Increased by more than 5 % (first → last).</summary>
	static bool? Growing(Window w, string k)
	{
		var f = w.First(k); var l = w.Last(k);
		// Both ends must be non-zero; e.g. 100 to 106 gives 0.06, above 0.05, so true, while 100
		// to 104 gives false.
		if (f is null or 0 || l is null or 0) return null;
		return (l.Value - f.Value) / f.Value > 0.05;
	}

	/// <summary>
	/// Pairs a display label with its value so Result can emit both, including null values.
	/// </summary>
	static (string, bool?) S(string label, bool? value) => (label, value);

	/// <summary>rating: match (all signals true) / possible (at least half) / no (fewer) / unknown (&lt; 2 signals).</summary>
	static JsonObject Result(string id, params (string label, bool? value)[] signals)
	{
		// Only evaluated signals count toward the rating; null signals are still written to the
		// output below.
		var known = signals.Where(s => s.value != null).ToList();
		int pos = known.Count(s => s.value == true);
		// The minimum is 2 known signals, or 1 when a pattern has a single signal; e.g. 4 signals
		// with 3 known and 2 true gives pos 2 and ceil(1.5) = 2, so "possible", while 1 true of 3
		// known is below 2 and gives "no".
		string state = known.Count < Math.Min(2, signals.Length) ? "unknown"
			: pos == known.Count ? "match"
			: pos >= Math.Ceiling(known.Count / 2.0) ? "possible"
			: "no";
		var arr = new JsonArray();
		// A null value becomes a JSON null, letting the consumer show the signal as not evaluated.
		foreach (var (label, value) in signals) arr.Add(new JsonObject { ["label"] = label, ["value"] = value });
		return new JsonObject { ["id"] = id, ["state"] = state, ["signals"] = arr };
	}

	/// <summary>
	/// Yields null when no system row was supplied, which keeps the dependent signal unknown.
	/// </summary>
	static double? SysNum(Row? sys, string k) => sys?.Num(k);

	// ----------------------------------------------------------------------- A. SQL SERVER MEMORY

	static JsonArray Memory(Window w)
	{
		// PLE and its threshold are averaged separately over the window, so the comparison is of
		// the two means, not of per-sample results.
		var ple = w.Avg("ple");
		var thr = w.Avg("ple_threshold");
		// The host counter takes precedence, and the other available-memory key is used only when
		// the host average is null.
		double? osAvail = w.Avg("host_available_pct") ?? w.Avg("os_available_pct");
		// In B, Max("ple") * 0.5 is null when PLE is missing, so both And operands are null and
		// the drop signal stays unknown; e.g. max 4000 and last 1500 gives true. In C, missing
		// spill counters are added as 0, so without either counter that signal reads false, not
		// unknown.
		var results = new[]
		{
			Result("A",
				S("PLE below scaled threshold", Lt(ple, thr)),
				S("Lazy writes/sec > 20", Gt(w.Avg("lazy_writes"), 20)),
				S("Free list stalls/sec > 0", Gt(w.Avg("free_list_stalls"), 0)),
				S("PAGEIOLATCH waits present", Gt(w.Avg("w_pageiolatch"), 100)),
				S("Total Server Memory ≈ Target", Ge(w.Avg("total_vs_target_pct"), 95))),

			Result("B",
				S("PLE dropped > 50 % within the window", And(Gt(w.Max("ple"), 0), Lt(w.Last("ple"), w.Max("ple") * 0.5))),
				S("Read-ahead > 50 % of page reads", Gt(w.Avg("readahead_pct"), 50)),
				S("No free list stalls", Eq0(w.Max("free_list_stalls"))),
				S("No memory grants pending", Eq0(w.Max("grants_pending"))),
				S("Lazy writes/sec < 20", Lt(w.Avg("lazy_writes"), 20))),

			Result("C",
				S("Memory Grants Pending > 0", Gt(w.Avg("grants_pending"), 0)),
				S("RESOURCE_SEMAPHORE waits", Gt(w.Avg("w_resource_semaphore"), 0)),
				S("Granted workspace > 75 % of maximum", Gt(w.Avg("ws_grant_pct"), 75)),
				S("Spills (workfiles + worktables) > 0/s", Gt((w.Avg("workfiles") ?? 0) + (w.Avg("worktables") ?? 0), 0))),

			Result("D",
				S("Stolen memory > 30 % of total", Gt(w.Avg("stolen_pct"), 30)),
				S("Compilations > 10 % of batches", Gt(w.Avg("compile_pct"), 10)),
				S("Plan cache hit ratio < 90 %", Lt(w.Avg("plan_cache_hit"), 90)),
				S("Memory broker pressure evictions", Gt(w.Avg("pressure_evictions"), 0))),

			Result("E",
				S("OS available memory < 5 %", Lt(osAvail, 5)),
				S("Target Server Memory decreasing", Decreasing(w, "target_mem_mb")),
				S("Windows low memory signal", Gt(w.Max("os_low_signal"), 0)),
				S("OS low memory notifications (60 min)", Gt(w.Last("mem_low_ext_60m"), 0))),

			Result("F",
				S("OS available memory > 20 %", Gt(osAvail, 20)),
				S("Total Server Memory ≈ Target", Ge(w.Avg("total_vs_target_pct"), 95)),
				S("PLE below scaled threshold", Lt(ple, thr)),
				S("Lazy writes or PAGEIOLATCH present", Or(Gt(w.Avg("lazy_writes"), 20), Gt(w.Avg("w_pageiolatch"), 100)))),

			Result("G",
				S("PLE at or above threshold", Ge(ple, thr)),
				S("No free list stalls", Eq0(w.Max("free_list_stalls"))),
				S("No memory grants pending", Eq0(w.Max("grants_pending"))),
				S("OS available memory ≥ 10 %", Ge(osAvail, 10))),

			Result("H",
				S("PAGEIOLATCH waits high", Gt(w.Avg("w_pageiolatch"), 500)),
				S("Data file read latency > 20 ms", Gt(w.Avg("data_read_latency"), 20)),
				S("PLE at or above threshold", Ge(ple, thr)),
				S("Lazy writes/sec < 20", Lt(w.Avg("lazy_writes"), 20))),
		};
		// The array keeps the pattern order A to H as built above.
		return new JsonArray(results);
	}

	/// <summary>Patterns E1–E8: memory pressure from outside SQL Server (host counters, OS memory statistics).</summary>
	static JsonArray External(Window w, Row? sys, JsonObject? host)
	{
		// Takes the host total only when it is numeric and non-zero; a zero total would turn every
		// percentage-of-RAM threshold into 0.
		double? hostTotal = (host?["totalMemoryMB"] as JsonValue)?.TryGetValue<double>(out var hostV) == true && hostV != 0
			? hostV : null;
		double? sysPhysical = SysNum(sys, "physical_memory_mb");
		// Physical memory falls back from the host value to the system row to the window average;
		// zero or NaN values from the system row are skipped.
		double? physicalAny = hostTotal ?? (sysPhysical is > 0 or < 0 ? sysPhysical : null) ?? w.Avg("os_total_mb");
		// The window average is not filtered above, so zero and NaN are rejected here as well,
		// leaving physical null.
		double? physical = physicalAny is > 0 or < 0 ? physicalAny : null;
		// Same preference as in Memory: host available percentage first, then the other key.
		double? osAvail = w.Avg("host_available_pct") ?? w.Avg("os_available_pct");
		double? maxMem = SysNum(sys, "max_server_memory_mb");

		// first process other than SQL Server in the top memory list
		var proc = w.TopMem?.OfType<JsonObject>()
			.FirstOrDefault(p => !System.Text.RegularExpressions.Regex.IsMatch(p["name"]?.ToString() ?? "", "^sqlservr", System.Text.RegularExpressions.RegexOptions.IgnoreCase));
		// Null when no non-sqlservr process exists or its privateMB is not numeric; processes with
		// an empty name are not filtered out by the pattern match.
		var other = (proc?["privateMB"] as JsonValue)?.TryGetValue<double>(out var otherV) == true ? (double?)otherV : null;

		// Read as text and compared below; an empty or missing value keeps the Lock Pages signal
		// unknown.
		string? memModel = sys?.Str("sql_memory_model_desc");

		// When physical is null, thresholds like physical * 0.85 are null and the Gt signals stay
		// unknown. In E2, if proc exists but other is null, the lifted ">" yields false, not null.
		// E5 carries a fixed null signal, so at most one signal is known and it always rates
		// "unknown". E7 requires non-zero, non-NaN first and last commit values. E8 inverts
		// Decreasing while preserving null.
		var results = new[]
		{
			Result("E1",
				S("max server memory unlimited or > 90 % of RAM",
					maxMem is not null && physical is not null
						? maxMem >= int.MaxValue || maxMem > physical * 0.9 : (bool?)null),
				S("Total Server Memory > 85 % of RAM", Gt(w.Avg("total_mem_mb"), physical * 0.85)),
				S("Available memory < 10 %", Lt(osAvail, 10))),

			Result("E2",
				S("Available memory < 10 %", Lt(osAvail, 10)),
				S("Another process uses > 10 % of RAM",
					proc is null || physical is null ? (bool?)null : other > physical * 0.1),
				S("Target Server Memory decreasing", Decreasing(w, "target_mem_mb"))),

			Result("E3",
				S("File system cache > 10 % of RAM", Gt(w.Avg("host_cache_mb"), physical * 0.1)),
				S("Modified page list > 1 GB", Gt(w.Avg("host_modified_mb"), 1024)),
				S("Available memory < 10 %", Lt(osAvail, 10))),

			Result("E4",
				S("Pool Nonpaged > 1 GB", Gt(w.Avg("host_pool_nonpaged_mb"), 1024)),
				S("Pool Nonpaged growing (> 5 % in window)", Growing(w, "host_pool_nonpaged_mb")),
				S("Pool Paged growing (> 5 % in window)", Growing(w, "host_pool_paged_mb"))),

			Result("E5",
				S("VM ballooning / host swapping (not collected – check VMware Tools counters)", null),
				S("Target Server Memory decreasing", Decreasing(w, "target_mem_mb"))),

			Result("E6",
				S("SQL memory partly paged out (utilization < 100 %)", Lt(w.Min("memory_util_pct"), 100)),
				S("Paging activity (Pages Input/sec > 10 or page file > 30 %)",
					Or(Gt(w.Avg("host_pages_input"), 10), Gt(w.Avg("host_pagefile_pct"), 30))),
				S("Lock Pages in Memory not active", string.IsNullOrEmpty(memModel) ? (bool?)null : memModel == "CONVENTIONAL")),

			Result("E7",
				S("% Committed Bytes In Use > 90 %", Gt(w.Avg("host_committed_pct"), 90)),
				S("Commit charge rising", w.First("host_committed_mb") is (> 0 or < 0) and var first && w.Last("host_committed_mb") is (> 0 or < 0) and var last
					? last > first : (bool?)null)),

			Result("E8",
				S("Available memory ≥ 10 %", Ge(osAvail, 10)),
				S("Target Server Memory stable", Decreasing(w, "target_mem_mb") is bool d ? !d : (bool?)null),
				S("Pages Input/sec < 10", Lt(w.Avg("host_pages_input"), 10)),
				S("No Windows low memory signal", Eq0(w.Max("os_low_signal")))),
		};
		// Order E1 to E8 as built above.
		return new JsonArray(results);
	}

	// ------------------------------------------------------------------------------- B. CPU

	static JsonArray Cpu(Window w, Row? sys)
	{
		// Host CPU total takes precedence over the rb_total_cpu value when both exist.
		double? totalCpu = w.Avg("host_cpu_total") ?? w.Avg("rb_total_cpu");
		// With a non-zero host total the SQL share is 100 × sqlservr CPU ÷ total, e.g. 30 of 60
		// gives 50 %; when the sqlservr counter or the host total is missing it falls back to
		// rb_sql_share_pct.
		double? sql = w.Avg("host_cpu_total") is > 0 or < 0
			? (w.Avg("host_sqlservr_cpu") is { } hs ? 100.0 * hs / w.Avg("host_cpu_total") : w.Avg("rb_sql_share_pct"))
			: w.Avg("rb_sql_share_pct");
		var waitKeys = new[] { "w_sos_yield", "w_cx", "w_threadpool", "w_compile", "w_pageiolatch", "w_resource_semaphore" };
		// Missing wait keys count as 0, so waitSum is never null; C2 uses it as a denominator only
		// when positive, and a null w_cx then compares as false.
		double waitSum = waitKeys.Sum(k => w.Avg(k) ?? 0);

		// In C7 a missing DPC counter makes the threshold null so the signal is unknown, while a
		// missing interrupt counter just counts as 0. C8 has a fixed null signal and therefore
		// always rates "unknown".
		var results = new[]
		{
			Result("C1",
				S("CPU > 80 %", Gt(totalCpu, 80)),
				S("SQL Server uses > 70 % of the busy CPU", Gt(sql, 70)),
				S("Runnable tasks per scheduler > 1", Gt(w.Avg("avg_runnable"), 1)),
				S("Signal wait ratio > 20 %", Gt(w.Avg("signal_wait_pct"), 20)),
				S("% Privileged Time < 20 %", Lt(w.Avg("host_cpu_privileged"), 20))),

			Result("C2",
				S("Parallelism waits dominate (> 50 % of CPU-related waits)", waitSum > 0 ? w.Avg("w_cx") / waitSum > 0.5 : (bool?)null),
				S("cost threshold for parallelism < 25", sys is null ? (bool?)null : SysNum(sys, "cost_threshold") < 25),
				S("MAXDOP = 0", sys is null ? (bool?)null : SysNum(sys, "maxdop") == 0),
				S("CPU > 60 %", Gt(totalCpu, 60))),

			Result("C3",
				S("Compilations > 10 % of batches", Gt(w.Avg("compile_pct"), 10)),
				S("RESOURCE_SEMAPHORE_QUERY_COMPILE waits", Gt(w.Avg("w_compile"), 0)),
				S("CPU > 60 %", Gt(totalCpu, 60))),

			Result("C4",
				S("Full scans > 10 % of index searches", Gt(w.Avg("full_scan_ratio"), 10)),
				S("SOS_SCHEDULER_YIELD waits present", Gt(w.Avg("w_sos_yield"), 100)),
				S("CPU > 60 %", Gt(totalCpu, 60))),

			Result("C5",
				S("THREADPOOL waits", Gt(w.Avg("w_threadpool"), 0)),
				S("Tasks waiting for a worker", Gt(w.Max("work_queue"), 0))),

			Result("C6",
				S("CPU > 80 %", Gt(totalCpu, 80)),
				S("SQL Server uses < 50 % of the busy CPU", Lt(sql, 50)),
				S("% Privileged Time < 30 %", Lt(w.Avg("host_cpu_privileged"), 30))),

			Result("C7",
				S("% Privileged Time > 30 %", Gt(w.Avg("host_cpu_privileged"), 30)),
				S("% DPC + % Interrupt > 10 %", Gt((w.Avg("host_cpu_dpc") ?? 0) + (w.Avg("host_cpu_interrupt") ?? 0), w.Avg("host_cpu_dpc") is null ? (double?)null : 10)),
				S("Context switches per core > 15,000/s", Gt(w.Avg("host_ctx_per_core"), 15000))),

			Result("C8",
				S("CPU frequency < 90 % of maximum", Lt(w.Avg("host_max_freq_pct"), 90)),
				S("VM CPU ready / co-stop (not collected – check the host)", null)),

			Result("C9",
				S("VISIBLE OFFLINE schedulers", Gt(w.Max("offline_schedulers"), 0)),
				S("Busiest – idlest core > 50 %", Gt(w.Avg("host_core_spread"), 50))),

			Result("C10",
				S("High CPU", Gt(totalCpu, 80)),
				S("SOS_SPINLOCK waits / spinlock backoffs (check query 5.7)", Gt(w.Avg("w_spinlock"), 0))),

			Result("C11",
				S("CPU < 70 %", Lt(totalCpu, 70)),
				S("Runnable tasks per scheduler ≤ 1", Le(w.Avg("avg_runnable"), 1)),
				S("Signal wait ratio < 15 %", Lt(w.Avg("signal_wait_pct"), 15)),
				S("No THREADPOOL waits", Eq0(w.Max("w_threadpool")))),
		};
		// Order C1 to C11 as built above.
		return new JsonArray(results);
	}

	// --------------------------------------------------------------------------------- C. DISK I/O

	static JsonArray Disk(Window w)
	{
		// Takes the worse of the two slowest-volume averages, e.g. read 12 ms and write 25 ms
		// gives 25; if only one is present it is used alone.
		double? disk = w.Avg("host_disk_read_ms_max") is { } r && w.Avg("host_disk_write_ms_max") is { } wr ? Math.Max(r, wr)
			: w.Avg("host_disk_read_ms_max") ?? w.Avg("host_disk_write_ms_max");
		// Shared by IO2 and IO7, which test opposite ends of the same share.
		double? sqlShare = w.Avg("sql_io_share_pct");

		// In IO5 the peak counts toward the mean, e.g. mean 50 and peak 800 is a burst. IO8 reads
		// the latest value, so 12 % free gives one true of two, "possible", and 8 % gives "match".
		var results = new[]
		{
			Result("IO1",
				S("Data file read latency (SQL) > 20 ms", Gt(w.Avg("data_read_latency"), 20)),
				S("Disk latency (slowest volume) > 20 ms", Gt(disk, 20)),
				S("PAGEIOLATCH average wait > 20 ms", Gt(w.Avg("avg_pageiolatch_ms"), 20)),
				S("High latency although the volume is not saturated (< 90 % busy)",
					And(Gt(disk, 20), Lt(w.Avg("host_disk_busy_max"), 90)))),

			Result("IO2",
				// the pattern checks the busiest volume ("Disk Queue Length max"), otherwise the idle system disks
				// would mask the "volume is saturated" signal
				S("Disk latency (slowest volume) > 20 ms", Gt(disk, 20)),
				S("Avg. disk queue (busiest volume) > 4", Gt(w.Avg("host_disk_queue_max"), 4)),
				S("Busiest volume > 90 % busy", Gt(w.Avg("host_disk_busy_max"), 90)),
				S("SQL Server causes most of the disk IO (> 70 %)", Gt(sqlShare, 70))),

			Result("IO3",
				S("PLE below scaled threshold", Lt(w.Avg("ple"), w.Avg("ple_threshold"))),
				S("Page reads/sec > 0 sustained", Gt(w.Min("page_reads"), 0)),
				S("Lazy writes/sec > 20", Gt(w.Avg("lazy_writes"), 20)),
				S("PAGEIOLATCH waits present (> 100 ms/s)", Gt(w.Avg("w_pageiolatch"), 100))),

			Result("IO4",
				S("WRITELOG average wait > 5 ms", Gt(w.Avg("avg_writelog_ms"), 5)),
				S("WRITELOG waits present (> 100 ms/s)", Gt(w.Avg("w_writelog"), 100)),
				S("Log file write latency (SQL) > 10 ms", Gt(w.Avg("log_write_latency"), 10))),

			Result("IO5",
				S("Data file write latency spikes > 50 ms", Gt(w.Max("data_write_latency"), 50)),
				S("Checkpoint bursts (peak > 10 × average pages/sec)",
					w.Max("checkpoint_pages") is { } peak && w.Avg("checkpoint_pages") is { } mean
						? peak > 0 && peak > 10 * mean : (bool?)null),
				S("Data file read latency spikes > 20 ms", Gt(w.Max("data_read_latency"), 20)),
				S("Read latency spikes, but average acceptable (< 20 ms)",
					And(Gt(w.Max("data_read_latency"), 20), Lt(w.Avg("data_read_latency"), 20)))),

			Result("IO6",
				S("tempdb read or write latency > 20 ms", Or(Gt(w.Avg("tempdb_read_latency"), 20), Gt(w.Avg("tempdb_write_latency"), 20))),
				S("Spills (workfiles + worktables) > 0/s", Gt((w.Avg("workfiles") ?? 0) + (w.Avg("worktables") ?? 0), 0)),
				S("IO_COMPLETION waits present", Gt(w.Avg("w_io_completion"), 0)),
				S("tempdb > 30 % of SQL Server IO", Gt(w.Avg("tempdb_io_share_pct"), 30))),

			Result("IO7",
				S("SQL Server causes < 50 % of the disk IO", Lt(sqlShare, 50)),
				S("Disk latency (slowest volume) > 20 ms", Gt(disk, 20))),

			Result("IO8",
				S("Free space < 15 % on a volume", Lt(w.Last("host_disk_free_pct_min"), 15)),
				S("Free space < 10 % on a volume", Lt(w.Last("host_disk_free_pct_min"), 10))),

			Result("IO9",
				S("Data file read latency < 10 ms", Lt(w.Avg("data_read_latency"), 10)),
				S("WRITELOG average wait < 5 ms", Lt(w.Avg("avg_writelog_ms"), 5)),
				S("Disk latency (slowest volume) < 10 ms", Lt(disk, 10)),
				S("No pending IOs older than 100 ms", Eq0(w.Max("pending_io_slow")))),
		};
		// Order IO1 to IO9 as built above.
		return new JsonArray(results);
	}

	// ------------------------------------------------------------------------------ entry point

	/// <summary>
	/// Evaluates all patterns of the bottleneck playbook on the assessment window —
	/// AppConfig.Sampling.AssessmentWindowMinutes — of the collected samples.
	/// </summary>
	public static JsonObject EvaluateAll(IReadOnlyList<Sample> history, Row? sys, JsonObject? host, JsonArray? topMem)
	{
		// The configured window is read on every call, so a changed setting applies to the next
		// evaluation.
		int minutes = AppConfig.Current.Sampling.AssessmentWindowMinutes;
		// The window start is minutes converted to milliseconds before Clock.Now; TopMem is
		// attached here because only External reads it.
		var w = new Window(history, Clock.Now - minutes * 60_000L) { TopMem = topMem };

		// samples reports how many samples fell inside the window, which may be zero, in which
		// case most signals are null.
		return new JsonObject
		{
			["windowMinutes"] = minutes,
			["samples"] = w.Count,
			["memory"] = Memory(w),
			["external"] = External(w, sys, host),
			["cpu"] = Cpu(w, sys),
			["disk"] = Disk(w),
		};
	}

	/// <summary>The assessment window of the collected samples with the helpers used by the queries.</summary>
	sealed class Window
	{
		/// <summary>
		/// Samples at or after the window start, kept in the order of the history list.
		/// </summary>
		readonly List<Sample> _win;
		/// <summary>
		/// Top memory consumer list passed in by EvaluateAll; may be null.
		/// </summary>
		public JsonArray? TopMem;

		/// <summary>
		/// Counts samples in the window, whether or not they carry any particular key.
		/// </summary>
		public int Count => _win.Count;

		/// <summary>
		/// The bound is inclusive, and First and Last depend on history being in time order.
		/// </summary>
		public Window(IEnumerable<Sample> history, long from) =>
			_win = history.Where(s => s.t >= from).ToList();

		/// <summary>
		/// Skips samples whose value for the key is null and re-reads the window on each call.
		/// </summary>
		IEnumerable<double> Nums(string k) => _win.Select(s => s.v.N(k)).Where(x => x != null).Select(x => x!.Value);
		/// <summary>
		/// Avg, Min and Max return null for an empty sequence rather than throwing.
		/// </summary>
		public double? Avg(string k) { var l = Nums(k).ToList(); return l.Count > 0 ? l.Average() : null; }
		public double? Min(string k) { var l = Nums(k).ToList(); return l.Count > 0 ? l.Min() : null; }
		public double? Max(string k) { var l = Nums(k).ToList(); return l.Count > 0 ? l.Max() : null; }
		/// <summary>
		/// Returns the first sample that has the key, not necessarily the first sample in the
		/// window.
		/// </summary>
		public double? First(string k) { foreach (var x in Nums(k)) return x; return null; }
		/// <summary>
		/// Walks the whole sequence and keeps the last value seen, null when none has the key.
		/// </summary>
		public double? Last(string k) { double? last = null; foreach (var x in Nums(k)) last = x; return last; }
	}
}
