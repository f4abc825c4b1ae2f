/*
 * Pairs a sample's Clock.Now start time with its merged values.
 */
namespace SqlPerfMonitor.Core;

public sealed record Sample(long t, Values v);
