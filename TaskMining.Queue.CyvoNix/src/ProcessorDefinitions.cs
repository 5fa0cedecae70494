using TaskMining.Queue.CyvoNix;
using UiPath.ProcessDiscovery.Queue.Interfaces.Attributes;

[assembly: ProcessorDefinition("Pii", typeof(PiiProcessor), false, null)]
