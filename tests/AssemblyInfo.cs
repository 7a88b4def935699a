using Xunit;

// The installer works in the current folder and on the DbConfig.xml beside the DLL: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
