using Xunit;

// The engine keeps static state (collisions, high scores, the one game per process).
[assembly: CollectionBehavior(DisableTestParallelization = true)]
