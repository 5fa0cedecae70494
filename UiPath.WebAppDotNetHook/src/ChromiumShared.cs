/*
 * Supports both browser wrappers. It locates the Chromium child window, waits on a task with a
 * time limit, checks that trailing parameters are optional, and reads a reflected property with a
 * type check.
 */
using Microsoft.Win32;
using System;
using System.Threading.Tasks;
using System.Reflection;
using UiPath.ManagedDotNetHook;

namespace UiPath.WebAppDotNetHook
{
    //Methods used in both CEF and WebView2
    internal static class ChromiumShared
    {
        private const string ChromeWindowNamePrefix = "Chrome_WidgetWin_";

        /// <summary>
        /// Walks the descendant windows and stops at the first whose class name starts with the
        /// Chromium widget prefix. If none is found, the handle passed in is returned unchanged.
        /// </summary>
        public static IntPtr GetBrowserWindow(IntPtr browserWnd)
        {
            Win32NativeHelpers.VisitChildWindows(browserWnd, (hWnd) =>
            {
                if (Win32NativeHelpers.GetClassName(hWnd) is string className && className.StartsWith(ChromeWindowNamePrefix))
                {
                    browserWnd = hWnd;
                    // Returning false ends the enumeration.
                    return false;
                }
                return true;
            });
            return browserWnd;
        }
        /// <summary>
        /// Races the task against a delay. If the task finishes first, the delay is cancelled and
        /// the task is awaited so its exception or cancellation propagates. If the delay finishes
        /// first, a TimeoutException is thrown and the task is left running.
        /// </summary>
        public static async Task RunWithTimeout(Task task, TimeSpan timeout)
        {
            using (var timeoutSource = new System.Threading.CancellationTokenSource())
            {
                var delayTask = Task.Delay(timeout, timeoutSource.Token);
                var result = await Task.WhenAny(task, delayTask);
                if (result == task) //Task.Delay is still ongoing
                {
                    timeoutSource.Cancel();
                    await task;
                    return;
                }
                else
                {
                    throw new TimeoutException();
                }
            }
        }

        public static bool AreParametersOptional(ParameterInfo[] parameters, int indexToStart)
        {
            // With no parameters past indexToStart there is nothing to check: 3 parameters with an
            // index of 3 gives true.
            if (parameters.Length <= indexToStart)
                return true;

            for (int i = indexToStart; i < parameters.Length; ++i)
            {
                if (!parameters[i].IsOptional)
                    return false;
            }

            return true;
        }
        public static RequestResultCode GetBrowserProperty<T>(object rawElement, PropertyInfo pInfo, out T outValue)
        {
            // outValue stays default(T) on every failure path.
            outValue = default(T);
            if (pInfo == null)
            {
                Logger.DTWarning("ChromiumShared.GetBrowserProperty - could not get property info.");
                return RequestResultCode.BrowserPropertyMissingPropertyInfo;
            }

            try
            {
                var returnedValue = pInfo.GetValue(rawElement);
                // A null value fails this test even for reference types, so a null title is
                // reported as BrowserPropertyIncorrectValueType.
                if (!(returnedValue is T))
                {
                    Logger.DTWarning("ChromiumShared.GetBrowserProperty - returned value does not have expected type.");
                    return RequestResultCode.BrowserPropertyIncorrectValueType;
                }

                outValue = (T)returnedValue;
                return RequestResultCode.Success;
            }
            catch (Exception ex)
            {
                // Exceptions from the getter, including TargetInvocationException from the
                // reflected call, are logged as warnings and mapped to a code instead of being
                // rethrown.
                Logger.DTWarning("ChromiumShared.GetBrowserProperty - exception was thrown. Message: " + ex.Message);
                return RequestResultCode.BrowserPropertyErrorAccessingValue;
            }
        }

    }
}
