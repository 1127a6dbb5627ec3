// The tests share the Unity stand-in's global state (scene objects, time, Debug.Lines), so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
