/*
 * Exposes OcrProcessor unchanged under the processor name set by its attribute.
 */
using UiPath.ProcessDiscovery.Queue.Interfaces.Attributes;

namespace TaskMining.Queue.Ocr
{
    [ProcessorName("NuanceOcrProcessor")]
    public class LegacyOcrProcessor : OcrProcessor
    {
    }
}
