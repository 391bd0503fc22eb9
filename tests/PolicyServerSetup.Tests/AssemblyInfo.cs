using Xunit;

// The tests share the registry, the diagnostics channel and the trace file
[assembly: CollectionBehavior(DisableTestParallelization = true)]
