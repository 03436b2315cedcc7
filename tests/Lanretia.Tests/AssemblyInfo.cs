// The games under test share the engine stand-in's statics (audio bus, input map) and the client's
// Controls, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
