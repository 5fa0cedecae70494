using TaskMining.Queue.Ocr;
using TaskMining.Queue.Ocr.SandboxInitializer;
using UiPath.ProcessDiscovery.Queue.Interfaces.Attributes;

// the OCR engine runs in the processor sandbox, started after OcrProcessorSandboxInitializer chose its engine mode
[assembly: ProcessorDefinition("Ocr", typeof(OcrProcessor), true, typeof(OcrProcessorSandboxInitializer))]
[assembly: ProcessorDefinition("LegacyOcr", typeof(LegacyOcrProcessor), true, typeof(OcrProcessorSandboxInitializer))]
