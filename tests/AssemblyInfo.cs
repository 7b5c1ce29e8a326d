// The tests share the working folder, the console and the service's SQLite file: run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
