using Xunit;

// The simulation is single-threaded by design: its steppers share static scratch buffers
// (StepRule._stack, MindGenome.FeatBuf, World2D._scratch, MindBehave._props, the JSON and
// neighbourhood pools). Tests in different classes must not step sims at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
