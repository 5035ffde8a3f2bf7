// libgdiplus is not thread-safe: form tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
