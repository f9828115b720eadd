// The engine keeps its callbacks and the running controller in static state, so test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
