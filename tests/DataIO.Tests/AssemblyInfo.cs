using Xunit;

// The code under test keeps static state, so the test collections run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
