using TaskMining.Queue.Hashing;
using UiPath.ProcessDiscovery.Queue.Interfaces.Attributes;

[assembly: ProcessorDefinition("Hashing", typeof(HashingProcessor), false, null)]
