/*
 * Runs OcrProcessor inside ProcessorSandbox, which hosts it in a separate child process, and
 * checks both the work and the recovery. The first Process call must come from another process id,
 * and the child's log lines must reach the host's logger. After the child is killed, the sandbox
 * must report that it can't process, start a new child and process again. The child's Process
 * object is reached by reflection into private members.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using TaskMining.Queue.Ocr;
using TaskMining.Queue.Ocr.SandboxInitializer;
using TaskMining.Queue.Processors.Sandboxing.Core;
using UiPath.ProcessDiscovery.Queue.Interfaces;
using UiPath.ProcessDiscovery.Queue.Interfaces.Enums;
using Xunit;

namespace Processors.Tests
{
    public class SandboxTests
    {
        [Fact]
        public async Task OcrRunsInTheSandboxChild_AndAKilledChildIsStartedAgain()
        {
            // this folder holds the processor, the sandbox program and their dependencies; Sandboxing/x64 adds nothing
            var baseDir = Path.GetDirectoryName(typeof(OcrProcessor).Assembly.Location);
            Directory.CreateDirectory(Path.Combine(Environment.CurrentDirectory, "Sandboxing", "x64"));
            var logFile = Path.Combine(baseDir, "Processors.Tests.Sandbox.log");
            var hostLog = new RecordingLoggerProvider();
            // The sandbox gets the folder to run from, the processor's name, and the processor and
            // its sandbox initializer as assembly-qualified type names; its log file goes next to
            // the test assembly.
            var sandbox = new ProcessorSandbox(baseDir, nameof(OcrProcessor), typeof(OcrProcessor).AssemblyQualifiedName,
                typeof(OcrProcessorSandboxInitializer).AssemblyQualifiedName, logFile, LoggerFactory.Create(x => x.AddProvider(hostLog)));
            using var context = new TestProcessingContext("Quarterly invoice report");

            var output = await OcrProcessorTests.Run(sandbox, context, new Dictionary<string, string> { ["engineMode"] = "Edge" });
            var child = ChildProcess(sandbox);
            Assert.NotEqual(Process.GetCurrentProcess().Id, child.Id);
            Assert.Contains("invoice", TestProcessingContext.ReadAll(output, KnownFiles.UiPathOcr));
            Assert.Contains("Using Edge OCR engine", hostLog.Lines);

            var childId = child.Id;
            child.Kill();
            // The killed child first makes CanProcess false, and only after that is a true value
            // proof that a new child is up, so the two waits must stay in this order.
            await WaitUntil(() => !sandbox.CanProcess());
            await WaitUntil(sandbox.CanProcess);

            var again = await sandbox.Process(context, CancellationToken.None);
            Assert.True(again.IsSuccess, again.IsFailure ? again.Error + " " + again.Exception : null);
            // Here the UiPathOcr output is parsed as a JSON array, and the text of its first
            // element holds the word.
            Assert.Contains("invoice", (string)JArray.Parse(TestProcessingContext.ReadAll(again.Value, KnownFiles.UiPathOcr))[0]["text"]);
            Assert.NotEqual(childId, ChildProcess(sandbox).Id);
        }

        // the processor's log lines come back from the child through the IPC callback
        private sealed class RecordingLoggerProvider : ILoggerProvider, ILogger
        {
            /// <summary>
            /// A ConcurrentQueue, as log calls may enqueue while the test reads Lines.
            /// </summary>
            public ConcurrentQueue<string> Lines { get; } = new ConcurrentQueue<string>();

            /// <summary>
            /// The provider serves as its own logger for every category, so all lines land in the
            /// one queue.
            /// </summary>
            public ILogger CreateLogger(string categoryName) => this;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
                => Lines.Enqueue(formatter(state, exception));

            public bool IsEnabled(LogLevel logLevel) => true;

            public IDisposable BeginScope<TState>(TState state) => null;

            public void Dispose()
            {
            }
        }

        private static async Task WaitUntil(Func<bool> condition)
        {
            // Polls every 200 ms for at most 300 rounds, about 60 s, and then returns without
            // failing; the assertions after each wait report the timeout.
            for (var i = 0; i < 300 && !condition(); i++)
            {
                await Task.Delay(200);
            }
        }

        private static Process ChildProcess(ProcessorSandbox sandbox)
        {
            // Reads the private SandboxProcess field and then the non-public Process property of
            // its value. Renaming either member makes the lookup return null and this helper throw
            // a NullReferenceException.
            var sandboxProcess = typeof(ProcessorSandbox).GetField("SandboxProcess", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(sandbox);
            return (Process)sandboxProcess.GetType().GetProperty("Process", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(sandboxProcess);
        }
    }
}
