/*
 * Defines the single operation that builds an OcrEngine for a caller to run.
 */
using System.Collections.Generic;
using UiPath.ProcessDiscovery.Queue.Interfaces;

namespace TaskMining.Queue.Ocr.OcrEngine
{
    internal interface IOcrEngineBuilder
    {
        OcrEngine Build();
    }
}
