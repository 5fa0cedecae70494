/*
 * Runs JavaScript in a CefSharp browser control in the current process and reads its loading
 * state, title and address, all through reflection. The script evaluator is looked up once per
 * instance as a static extension method taking a browser, a script string and a nullable timeout.
 * An argument template is built beside it. Each ExecuteScript call clones that template, fills in
 * the script and timeout, and invokes the method. It then waits on the returned task with a time
 * limit and unpacks the response object's Success, Result and Message properties by name, mapping
 * each failure along the way to its own result code.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Reflection;
using UiPath.ManagedDotNetHook;

namespace UiPath.WebAppDotNetHook
{
    internal class BrowserCefSharp : IBrowser
    {
        private const string WebBrowserExtensionsTypeName = "CefSharp.WebBrowserExtensions";
        private const string ScriptEvaluatorFuncName = "EvaluateScriptAsync";
        private const string IWebBrowserTypeName = "CefSharp.IWebBrowser";
        private const string IsLoadingPropertyName = "IsLoading";
        private const string TitlePropertyName = "Title";
        private const string AddressPropertyName = "Address";

        private const string ResultPropertyName = "Result";
        private const string JavascriptResponseSuccessPropertyName = "Success";

        private const string JavascriptResponseMessagePropertyName = "Message";
        /// <summary>
        /// The evaluator must take at least the browser, the script and the timeout, and any
        /// further parameters must be optional so their defaults can fill them.
        /// </summary>
        private const int ScriptEvaluatorMinParameters = 3;

        private readonly IVisual _visualElement;
        private readonly IntPtr _browserWnd;
        private readonly string _id;
        /// <summary>
        /// Ten seconds, and ExecuteScript never waits less than this.
        /// </summary>
        private readonly TimeSpan _defaultScriptTimeout = new TimeSpan(0, 0, 10);
        /// <summary>
        /// Found on first use and kept for this instance; it is null when no matching type or
        /// method is loaded in the app domain.
        /// </summary>
        private System.Lazy<MethodInfo> _evalMethod = new System.Lazy<MethodInfo>(GetScriptEvaluator);

        private MethodInfo EvalMethod { get { return _evalMethod.Value; } }

        /// <summary>
        /// Argument template built from EvalMethod and cloned for each call, so the script and
        /// timeout written into a call are never stored in it.
        /// </summary>
        private System.Lazy<object[]> _evalMethodDefaultParameters;

        private object[] EvalMethodDefaultParameters { get { return _evalMethodDefaultParameters.Value; } }



        /// <summary>
        /// Resolved lazily against the runtime type of the raw element, so they run after the
        /// constructor has set _visualElement. A missing property yields null, which
        /// GetBrowserProperty reports as BrowserPropertyMissingPropertyInfo.
        /// </summary>
        private System.Lazy<PropertyInfo> _isLoadingPropertyInfo;
        private System.Lazy<PropertyInfo> _titlePropertyInfo;
        private System.Lazy<PropertyInfo> _urlPropertyInfo;
        private PropertyInfo IsLoadingPropertyInfo { get { return _isLoadingPropertyInfo.Value; } }
        private PropertyInfo TitlePropertyInfo { get { return _titlePropertyInfo.Value; } }
        private PropertyInfo URLPropertyInfo { get { return _urlPropertyInfo.Value; } }

        public BrowserCefSharp(IVisual v, string id)
        {
            _evalMethodDefaultParameters = new System.Lazy<object[]>(GetScriptEvaluatorDefaultParameters);

            _isLoadingPropertyInfo = new System.Lazy<PropertyInfo>(() => { return VisualElement.RawElement.GetType().GetProperty(IsLoadingPropertyName); });
            _titlePropertyInfo = new System.Lazy<PropertyInfo>(() => { return VisualElement.RawElement.GetType().GetProperty(TitlePropertyName); });
            _urlPropertyInfo = new System.Lazy<PropertyInfo>(() => { return VisualElement.RawElement.GetType().GetProperty(AddressPropertyName); });

            _id = id;
            _visualElement = v;
            // Needs _visualElement set first. The stored handle is the first descendant window
            // with a Chromium widget class, or the element's own handle when none is found.
            _browserWnd = ChromiumShared.GetBrowserWindow(this.VisualElement.GetElementHWnd());
        }

        public string Id { get { return _id; } }

        public IVisual VisualElement { get { return _visualElement; } }
        public IntPtr BrowserWindow { get { return _browserWnd; } }

        public async Task<RequestResultRaw> ExecuteScript(string script, TimeSpan? timeoutOpt = null)
        {
            try
            {
                if (script == null)
                {
                    Logger.DTError("ExecuteScript failed - invalid input script.");
                    return ErrorRaw(RequestResultCode.ScriptToExecuteIsInvalid);
                }

                TimeSpan timeout = _defaultScriptTimeout;
                if (timeoutOpt != null)
                {
                    var timeoutValue = timeoutOpt.Value;
                    // Takes the larger of the default and the requested value, so a request can
                    // only extend the wait: 3 seconds gives 10, 30 seconds gives 30.
                    timeout = (timeout.CompareTo(timeoutValue) > 0) ? timeout : timeoutValue;
                }

                RequestResultCode functionCallRetCode;
                object evalObject;
                // The same timeout is passed to the evaluator and also enforced by RunWithTimeout
                // below.
                functionCallRetCode = EvaluateScriptAsync(script, timeout, out evalObject);
                if (functionCallRetCode != RequestResultCode.Success)
                {
                    Logger.DTError("ExecuteScript failed - eval method failed.");
                    return ErrorRaw(functionCallRetCode);
                }

                if (evalObject == null)
                {
                    Logger.DTError("ExecuteScript failed - eval method returned null.");
                    return ErrorRaw(RequestResultCode.ScriptEvalMethodFailed);
                }

                //this is object still, need to await the result explicitly
                Task evalResultTask = evalObject as Task;
                // The evaluator's return is typed as object through reflection, and anything that
                // is not a Task is rejected here.
                if (evalResultTask == null)
                {
                    Logger.DTError("ExecuteScript failed - eval method result is not a task.");
                    return ErrorRaw(RequestResultCode.ScriptEvalResultIsNotATask);
                }

                //await the call - may throw timeout exception

                await ChromiumShared.RunWithTimeout(evalResultTask, timeout);
                // Reaching here means the task finished within the timeout without throwing; a
                // fault would have been rethrown by the await and caught below.
                bool success;
                object resultValue;
                string errorMessage;
                //retrieve the result
                if (!GetResultFromTask(evalResultTask, out success, out resultValue, out errorMessage))
                {
                    Logger.DTError("ExecuteScript failed - could not extract result from task.");
                    return ErrorRaw(RequestResultCode.CouldNotExtractScriptResultFromTask);
                }

                // success reflects the script's own outcome, separate from the task completing; a
                // script error arrives as a completed task with Success false.
                if (!success)
                {
                    Logger.DTError("ExecuteScript failed - script execution failed. Error message is:" + errorMessage);
                    return ErrorRaw(RequestResultCode.ScriptExecutionFailed);
                }
                else
                {
                    return new RequestResultRaw(RequestResultCode.Success, resultValue);
                }

            }
            catch (TaskCanceledException e)
            {
                // Only a cancellation that was not requested through its token counts as a
                // timeout; a requested one falls through to the generic Fail result.
                var cancellationToken = e.CancellationToken;
                if (!cancellationToken.IsCancellationRequested)
                    return ErrorRaw(RequestResultCode.ScriptEvalTimeout);
            }
            catch (TimeoutException)
            {
                // Thrown by RunWithTimeout when the delay finishes before the script task.
                return ErrorRaw(RequestResultCode.ScriptEvalTimeout);
            }
            catch (Exception ex)
            {
                // Any other exception, including one wrapped by the reflected invoke or raised by
                // the script's task, is logged and ends as Fail.
                Logger.DTError("ExecuteScript - exception was thrown. Message: " + ex.Message);
            }

            return ErrorRaw(RequestResultCode.Fail);
        }

        public bool IsActive()
        {
            return this.VisualElement.IsActive();
        }

        public RequestResultCode IsLoading(out bool isLoading)
        {
            return GetBrowserProperty<bool>(IsLoadingPropertyInfo, out isLoading);
        }
        public RequestResultCode GetTitle(out string title)
        {
            return GetBrowserProperty<string>(TitlePropertyInfo, out title);
        }
        public RequestResultCode GetURL(out string url)
        {
            return GetBrowserProperty<string>(URLPropertyInfo, out url);
        }
        /// <summary>
        /// All three property reads go through here against the raw element, using the type check
        /// and exception handling in ChromiumShared.
        /// </summary>
        private RequestResultCode GetBrowserProperty<T>(PropertyInfo pInfo, out T outValue)
        {
            return ChromiumShared.GetBrowserProperty<T>(VisualElement.RawElement, pInfo, out outValue);
        }

        private static RequestResultRaw ErrorRaw(RequestResultCode code)
        {
            return new RequestResultRaw(code);
        }

        /// <summary>
        /// Expects a task whose Result is a response object exposing Result, Success as a bool and
        /// Message as a string or null. It returns false if any of these is missing or mistyped,
        /// leaving success false and result null.
        /// </summary>
        private static bool GetResultFromTask(Task t, out bool success, out object result, out string errorMessage)
        {
            success = false;
            result = null;
            errorMessage = "";
            //t.Result is not good for us - the object that is at the end is too easily modifiable
            //do the reflection ourselves
            var resultPInfo = t.GetType().GetProperty(ResultPropertyName);
            if (resultPInfo == null)
                return false;

            // The task has already been awaited by the caller, so this reflected read does not
            // wait.
            var resultObject = resultPInfo.GetValue(t);
            if (resultObject == null)
                return false;

            var resultPropertyInfo = resultObject.GetType().GetProperty(ResultPropertyName);
            var successPropertyInfo = resultObject.GetType().GetProperty(JavascriptResponseSuccessPropertyName);
            var messagePropertyInfo = resultObject.GetType().GetProperty(JavascriptResponseMessagePropertyName);
            if (resultPropertyInfo == null || successPropertyInfo == null || messagePropertyInfo == null)
                return false;

            var resultValue = resultPropertyInfo.GetValue(resultObject);
            var successValue = successPropertyInfo.GetValue(resultObject);
            var messageValue = messagePropertyInfo.GetValue(resultObject);

            // A null Message is accepted, so errorMessage can come back null.
            if (successValue is bool && (messageValue == null || messageValue is string))
            {
                success = (bool)successValue;
                result = resultValue;
                errorMessage = messageValue as string;
                return true;
            }

            return false;
        }

        //assumes the hook is already inject into the right process
        private static MethodInfo GetScriptEvaluator()
        {
            // Searches every loaded assembly, and returns null when the extensions type is not
            // loaded.
            Type t = CSharpTools.GetTypeFromCurrentAppDomain(WebBrowserExtensionsTypeName);
            if (t == null)
                return null;

            // The first overload that passes all checks wins. For example, (IWebBrowser, string,
            // TimeSpan?, optional bool) qualifies, while an overload with a required fourth
            // parameter is skipped.
            var methods = t.GetMethods();
            foreach (var method in methods)
            {
                if (method.Name != ScriptEvaluatorFuncName)
                    continue;
                var parameters = method.GetParameters();
                if (parameters.Length < ScriptEvaluatorMinParameters)
                    continue;
                if (parameters[0].ParameterType.FullName != IWebBrowserTypeName)
                    continue;
                if (parameters[1].ParameterType != typeof(string))
                    continue;
                if (parameters[2].ParameterType != typeof(TimeSpan?))
                    continue;
                if (!ChromiumShared.AreParametersOptional(parameters, ScriptEvaluatorMinParameters))
                    continue;

                return method;
            }

            return null;
        }

        private object[] GetScriptEvaluatorDefaultParameters()
        {
            // A missing method is reported earlier as ScriptEvalMethodNotFound, so a null returned
            // from here only surfaces as ScriptEvalMethodNoDefaultParameters when the method
            // exists but is too short.
            if (EvalMethod == null)
                return null;

            var methodParams = EvalMethod.GetParameters();
            if (methodParams.Length < ScriptEvaluatorMinParameters)
            {
                Logger.DTError("GetScriptEvaluatorDefaultParameters failed - found eval method has fewer parameters than expected.");
                return null;
            }

            object[] retParams = new object[methodParams.Length];
            // Slot 0 is the extension method's this-argument, the browser control. Slots 1 and 2
            // are filled on each call.
            retParams[0] = VisualElement.RawElement;
            retParams[1] = null;
            retParams[2] = null;

            //ignore first 3 since they are done manually
            for (int i = ScriptEvaluatorMinParameters; i < methodParams.Length; ++i)
            {
                // These parameters were already checked to be optional, so their DefaultValue
                // makes the reflected call behave like one that omits them.
                retParams[i] = methodParams[i].DefaultValue;
            }

            return retParams;
        }

        //if we decide to call for multiple browsers at the same time, we need to differentiate evalMethodDefaultParameters over an array
        private RequestResultCode EvaluateScriptAsync(string script, TimeSpan timeout, out object evalResult)
        {
            evalResult = null;
            if (EvalMethod == null)
            {
                Logger.DTError("EvaluateScriptAsync failed - eval method not found.");
                return RequestResultCode.ScriptEvalMethodNotFound;
            }

            if (EvalMethodDefaultParameters == null)
            {
                Logger.DTError("EvaluateScriptAsync failed - eval method default parameters not found.");
                return RequestResultCode.ScriptEvalMethodNoDefaultParameters;
            }

            //here sharing the same instance from multithreading scenarios might be issue
            var passedValues = EvalMethodDefaultParameters.Clone() as object[];

            // The indexes match the template: slot 1 holds the script and slot 2 holds the
            // timeout, boxed for the nullable TimeSpan parameter.
            passedValues[1] = script;
            passedValues[2] = timeout;

            // The target is null because this is a static extension method. The returned object
            // should be a Task, and the caller checks that.
            evalResult = EvalMethod.Invoke(null, passedValues);
            return RequestResultCode.Success;
        }
    }
}
