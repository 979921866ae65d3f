// The plug-in ends every InArenaServer process when it starts, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
