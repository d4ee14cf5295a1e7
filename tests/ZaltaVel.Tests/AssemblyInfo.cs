using Xunit;

// The game and engine stand-ins keep their world in statics (ZNet.instance, ZDOMan.instance, the object
// registry), as the game does, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
