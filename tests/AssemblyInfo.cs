using Xunit;

// The PC/SC, ZeroMQ and serial tests share pcscd's virtual readers and loopback ports: run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
