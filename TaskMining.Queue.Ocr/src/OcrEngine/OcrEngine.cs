/*
 * Wraps a recognition function: Recognize passes the processing context straight to it and returns
 * its bytes unchanged, and the engine holds no other state.
 */
using System;
using UiPath.ProcessDiscovery.Queue.Interfaces;

namespace TaskMining.Queue.Ocr.OcrEngine
{
    internal class OcrEngine
    {
        private readonly Func<IProcessingContext, byte[]> _recognizeHandler;

        public OcrEngine(Func<IProcessingContext, byte[]> recognizeHandler)
        {
            _recognizeHandler = recognizeHandler;
        }

        public byte[] Recognize(IProcessingContext context)
        {
            return _recognizeHandler(context);
        }
    }
}
