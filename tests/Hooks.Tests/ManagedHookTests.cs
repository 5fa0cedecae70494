using Xunit;

namespace Hooks.Tests
{
    /// <summary>
    /// 005 as the native injector drives it, and 015's entry reached through 005's callback.
    /// </summary>
    [Collection(nameof(HookHostRun))]
    public class ManagedHookTests
    {
        private readonly HookHostRun _run;

        public ManagedHookTests(HookHostRun run)
        {
            _run = run;
        }

        [Fact]
        public void InitializeRunsMethodsByNameThroughTheCallbackAndCleansUp()
        {
            Assert.Contains("Hook.Initialize: 0", _run.Output);
            // ref arguments come back through the VARIANT array: the browser's id and window
            Assert.Matches(@"FindBrowserFromPoint\(520,380\): code 1, id 0, wnd [1-9]\d*", _run.Output);
            Assert.Contains("NoSuchMethod failed: Error executing assembly", _run.Output);
            Assert.Contains("'Exception: Cannot find method NoSuchMethod.'", _run.Output);
            Assert.Contains("Hook.Cleanup: 0", _run.Output);
            // Logger traces reach the native side
            Assert.Contains("NativeDotNetHook [info] DotNetHook('1.0.0.0'):Setting dotnet hook callback succeded.", _run.Trace);
            Assert.Contains("NativeDotNetHook [error] DotNetHook('1.0.0.0'):Error executing assembly", _run.Trace);
        }

        [Fact]
        public void WebHookStartsItsPipeAndFindsTheBrowserAtAPointAndByFocus()
        {
            Assert.Matches(@"StartWebApp: pipe UiPath\.WebAppDotNetHook_\d+, compatible True", _run.Output);
            Assert.Matches(@"FindBrowserFromFocus: code 1, id 0, wnd [1-9]\d*", _run.Output);
        }
    }
}
