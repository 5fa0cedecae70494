/*
 * Chooses the OCR engine mode and process bitness for a processor sandbox before it starts. Init
 * reads "engineMode" from the context's Configs and uses Legacy when the key is absent. It then
 * checks the previous init result. Only the three not-ready results go on. A recognised mode is
 * written back into Configs and Is32BitProcess is set to false; anything else returns a failure.
 */
using TaskMining.Common;
using UiPath.ProcessDiscovery.Queue.Interfaces;
using static TaskMining.Queue.Ocr.EngineModes;

namespace TaskMining.Queue.Ocr.SandboxInitializer
{
    public class OcrProcessorSandboxInitializer : IProcessorSandboxInitializer
    {
        public Result Init(SandboxInitializationContext sandboxInitializationContext)
        {
            return Result.Try(
                () =>
                {
                    if (!sandboxInitializationContext.Configs.TryGetValue("engineMode", out var engineMode))
                    {
                        // Legacy has the same value as Fallback, so a missing key takes the
                        // Fallback branch below.
                        engineMode = Legacy;
                    }

                    bool is32Bit;

                    switch (sandboxInitializationContext.LastInitResult)
                    {
                        // Only these three previous results continue; any other result, including
                        // a successful init, fails through default.
                        case SandboxInitResult.EngineFallback:
                        case SandboxInitResult.EngineWarmupFailed:
                        case SandboxInitResult.NotWarmedUp:
                            if (engineMode == UiPathMl)
                            {
                                is32Bit = false;
                            }
                            else if (engineMode == Fallback)
                            {
                                is32Bit = false;
                            }
                            else
                            {
                                // This is reached only for a configured value that matches neither
                                // string, and the context is left unchanged.
                                return Result.Failure($"Unknown 'engineMode' ('{engineMode}')");
                            }

                            break;

                        default:
                            return Result.Failure("No such 'engineMode' and 'useFallback' combination matching current processor sandbox init situation");
                    }

                    // Writing the mode back makes a defaulted mode explicit in Configs.
                    sandboxInitializationContext.Configs["engineMode"] = engineMode;
                    sandboxInitializationContext.Is32BitProcess = is32Bit;
                    return Result.Success();
                });
        }
    }
}
