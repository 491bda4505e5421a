using Xunit;

// The program keeps its settings, storage root and hosts in static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
