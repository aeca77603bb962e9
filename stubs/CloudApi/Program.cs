// Stand-in for the product's cloud REST API (see CloudApiHost).
await CloudApi.CloudApiHost.Create(args).RunAsync();
