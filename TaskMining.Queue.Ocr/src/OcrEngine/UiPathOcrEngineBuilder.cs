/*
 * Builds an OcrEngine whose recognition is the Recognize method of a UiPathOcrEngine, created anew
 * on every Build call.
 */
using System.Collections.Generic;
using TaskMining.Queue.Ocr.Engine.UiPath;
using UiPath.ProcessDiscovery.Queue.Interfaces;

namespace TaskMining.Queue.Ocr.OcrEngine
{
    internal class UiPathOcrEngineBuilder : IOcrEngineBuilder
    {
        public OcrEngine Build()
        {
            return new OcrEngine(new UiPathOcrEngine().Recognize);
        }
    }
}
