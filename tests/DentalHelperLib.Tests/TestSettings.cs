// The tests share static host settings (DentalData.Config) and run under Mono: one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
