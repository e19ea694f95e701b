using Xunit;

// The host stand-ins keep static state (the Rhino document, the Tekla model, the licence state).
[assembly: CollectionBehavior(DisableTestParallelization = true)]
