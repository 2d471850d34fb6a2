using Xunit;

// The container and the simulator are the process's own: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
