// The check registry sorts one shared list on every read (AdvisorCheck.GetAllChecks), so the tests
// that read it do not run at the same time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
