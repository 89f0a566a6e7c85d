// The stand-in game and engine keep static state (clock, craft, frame loop), as the real ones do.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
