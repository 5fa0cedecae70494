/*
 * Lets a native host call a public method of a .NET assembly, given its path. Hook.Initialize
 * loads the native library for the process bitness and binds its SetExecutionCallback and
 * NativeTrace exports. It then hands the library a pinned function pointer to
 * ManagedExecutionCallback.Execute, and Hook.Cleanup releases both. On each native call, Execute
 * decodes BSTR names and a VARIANT argument array. DotNetExecutor loads and caches the assembly,
 * then invokes the method by reflection, and the result and updated arguments go back as VARIANTs.
 * Logger writes through the native trace export, so it relies on the static state NativeImport
 * sets up.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.IO;
using System.Collections.Generic;

namespace UiPath.ManagedDotNetHook
{
    /// <summary>
    /// Signature the native side calls for each execution: BSTR pointers for the assembly path,
    /// type and method, and VARIANT pointers for in-arguments, out-arguments, result and error
    /// text. On a false return, Execute has tried to write the error into errorMsgPtr.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool ExecutionDelegate(IntPtr assemblyPtr, IntPtr typeNamePtr, IntPtr methodNamePtr, IntPtr argsPtr, IntPtr outArgsPtr, IntPtr resultValuePtr, IntPtr errorMsgPtr);

    /// <summary>
    /// CharSet.Unicode makes msg reach native code as a UTF-16 string.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public delegate void NativeTraceDelegate(int level, string msg);

    /// <summary>
    /// The native export receives the runtime version as a BSTR and the execution callback pointer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void SetExecutionCallbackDelegate([MarshalAs(UnmanagedType.BStr)] string runtimeVersion, IntPtr clbck);

    /// <summary>
    /// Status returned as int by Hook.Cleanup; each call returns one of these values.
    /// </summary>
    enum CleanupError
    {
        Success = 0,
        Unknown = 0x1,
        NativeImport = 0x2,

    };

    /// <summary>
    /// Status returned as int by Hook.Initialize; the values are distinct bits, but each path
    /// returns exactly one of them.
    /// </summary>
    enum InitializationError
    {
        Success = 0,
        Unknown = 0x1,
        NativeImport = 0x2,
        CreateManagedCallback = 0x4,
    };

    /// <summary>
    /// Windows loader entry points, used whenever LibDl.IsWindows is true.
    /// </summary>
    internal static class NativeMethods
    {
        [DllImport("kernel32.dll")]
        public static extern IntPtr LoadLibrary(string dllToLoad);

        [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

        [DllImport("kernel32.dll")]
        public static extern bool FreeLibrary(IntPtr hModule);
    }

    /// <summary>
    /// LoadLibrary, GetProcAddress and FreeLibrary where kernel32 does not exist (Mono on Linux).
    /// </summary>
    internal static class LibDl
    {
        /// <summary>
        /// Every platform other than PlatformID.Unix is routed to kernel32 instead of libdl.
        /// </summary>
        public static readonly bool IsWindows = Environment.OSVersion.Platform != PlatformID.Unix;

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string fileName, int flags);

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlsym(IntPtr handle, string symbol);

        [DllImport("libdl.so.2")]
        private static extern int dlclose(IntPtr handle);

        public static IntPtr LoadLibrary(string dllToLoad)
        {
            // NativeImport builds the path with backslashes, so they become forward slashes before
            // dlopen; a zero handle means failure, as with LoadLibrary.
            return dlopen(dllToLoad.Replace('\\', '/'), 2 /* RTLD_NOW */);
        }

        public static IntPtr GetProcAddress(IntPtr hModule, string procName)
        {
            return dlsym(hModule, procName);
        }

        public static bool FreeLibrary(IntPtr hModule)
        {
            // dlclose returns 0 on success, mapped to true to match FreeLibrary.
            return dlclose(hModule) == 0;
        }
    }

    class Hook
    {
        /// <summary>
        /// The order matters: the native library must be bound first, because every Logger call
        /// goes through its trace export and the callback is handed over through
        /// SetExecutionCallback. A failure after loading runs Cleanup, so neither the delegate
        /// handle nor the library stays held. The string argument is not read.
        /// </summary>
        public static int Initialize(string str)
        {
            try
            {
                if (!NativeImport.Initialize())
                {
                    return (int)InitializationError.NativeImport;
                }

                Logger.DTInfo("Creating dotnet hook callback.");
                IntPtr hookCallback = ManagedExecutionCallback.GetCallback();
                if (hookCallback == IntPtr.Zero)
                {
                    Logger.DTError("Cannot create callback.");
                    Cleanup("");
                    return (int)InitializationError.CreateManagedCallback;
                }

                // Native code gets "v" plus three version parts; for example, runtime version
                // 4.0.30319.42000 gives "v4.0.30319".
                NativeImport.SetExecutionCallback("v" + System.Environment.Version.ToString(3), hookCallback);
                Logger.DTInfo("Setting dotnet hook callback succeded.");
            }
            catch (Exception ex)
            {
                Logger.DTError("Setting dotnet hook callback failed '" + ex.Message + "'.");
                Cleanup("");
                return (int)InitializationError.Unknown;
            }
            return (int)InitializationError.Success;
        }

        /// <summary>
        /// Frees the delegate handle before unloading the library. Both steps tolerate state that
        /// was never created, so it also works after a partial Initialize. Any exception maps to
        /// Unknown.
        /// </summary>
        public static int Cleanup(string str)
        {
            try
            {
                Logger.DTInfo("DotNet hook begin cleanup..");
                ManagedExecutionCallback.FreeCallback();
                if (!NativeImport.Cleanup())
                {
                    return (int)CleanupError.NativeImport;
                }
            }
            catch
            {
                return (int)CleanupError.Unknown;
            }

            return (int)CleanupError.Success;
        }
    }

    public class Logger
    {
        private static String prefix = "DotNetHook('" + Assembly.GetExecutingAssembly().GetName().Version.ToString(4) + "'):";

        // Log levels
        private const int LOG_VERBOSE = -1;
        private const int LOG_INFO = 0;
        private const int LOG_WARNING = 1;
        private const int LOG_ERROR = 2;
        private const int LOG_FATAL = 3;

        /// <summary>
        /// Each level method prepends the prefix and forwards the text to the native trace export
        /// with its level number.
        /// </summary>
        public static void DTError(string msg)
        {
            String trace = prefix + msg;
            NativeImport.Trace(LOG_ERROR, trace);
        }

        public static void DTInfo(string msg)
        {
            String trace = prefix + msg;
            NativeImport.Trace(LOG_INFO, trace);
        }

        public static void DTWarning(string msg)
        {
            String trace = prefix + msg;
            NativeImport.Trace(LOG_WARNING, trace);
        }
    }

    class ManagedExecutionCallback
    {
        /// <summary>
        /// The cached function pointer; zero means no callback exists, so GetCallback creates one
        /// and FreeCallback resets it.
        /// </summary>
        static IntPtr unmanagedCallback = IntPtr.Zero;
        /// <summary>
        /// Keeps the delegate behind unmanagedCallback reachable; otherwise the GC could collect
        /// it, and native calls through the pointer would crash.
        /// </summary>
        static GCHandle callbackHandle;

        // Parameter validation
        static void ValidateManagedParam(string paramName, object param)
        {
            if (param == null)
            {
                throw new Exception("Marshalling failed for param " + paramName);
            }
        }

        static void ValidateNativeParam(string paramName, IntPtr param)
        {
            if (param == IntPtr.Zero)
            {
                throw new Exception("Input parameter " + paramName + " is null.");
            }
        }

        /// <summary>
        /// Logs first, then writes the message as a string VARIANT into the native error slot. A
        /// marshalling failure is only logged, so the caller still gets its false return.
        /// </summary>
        static void MarshalAndLogError(string errorMsg, IntPtr errorMsgPtr)
        {
            Logger.DTError(errorMsg);

            try
            {
                Marshal.GetNativeVariantForObject(errorMsg, errorMsgPtr);
            }
            catch (Exception ex)
            {
                Logger.DTError("Cannot marshal the error '" + ex.Message + "'.");
            }
        }

        /// <summary>
        /// Runs in two guarded phases, so the error text tells whether decoding the input or the
        /// call itself failed. No exception crosses back into native code: both phases report
        /// through errorMsgPtr and return false.
        /// </summary>
        static bool Execute(IntPtr assemblyPtr, IntPtr typeNamePtr, IntPtr methodNamePtr, IntPtr argsPtr, IntPtr outArgsPtr, IntPtr resultValuePtr, IntPtr errorMsgPtr)
        {
            object[] outArgs = null;
            String assemblyPath = "";
            String typeName = "";
            String methodName = "";
            object[] inArgs = null;
            
            try
            {
                ValidateNativeParam("assembly", assemblyPtr);
                ValidateNativeParam("typeName", typeNamePtr);
                ValidateNativeParam("methodName", methodNamePtr);
                ValidateNativeParam("inArgs", argsPtr);

                assemblyPath = Marshal.PtrToStringBSTR(assemblyPtr);
                typeName = Marshal.PtrToStringBSTR(typeNamePtr);
                methodName = Marshal.PtrToStringBSTR(methodNamePtr);
                inArgs = VariantArray.Read(argsPtr);
                // We don't need outArgsPtr from managed code.

                ValidateManagedParam("assembly", assemblyPath);
                ValidateManagedParam("typeName", typeName);
                ValidateManagedParam("methodName", methodName);
                ValidateManagedParam("inArgs", inArgs);
            }
            catch (Exception ex)
            {
                MarshalAndLogError("Parameter validation error : '" + ex.Message + "'", errorMsgPtr);
                return false;
            }
 
            try
            {
                // The target works on a copy of the inputs; reflection writes by-ref and out
                // parameter values back into this array, which is then sent to outArgsPtr.
                outArgs = new object[inArgs.Length];
                Logger.DTInfo("Begin execute assembly '" + assemblyPath + "', type '" + typeName + "', methodName '" + methodName + "'.");
                for (int i = 0; i < inArgs.Length; ++i)
                {
                    outArgs[i] = inArgs[i];
                }
                object resultValue = DotNetExecutor.Execute(assemblyPath, typeName, methodName, ref outArgs);

                // Both writes happen only after the call succeeds, so on failure the out-argument
                // and result slots are left untouched.
                VariantArray.Write(outArgs, outArgsPtr);
                Marshal.GetNativeVariantForObject(resultValue, resultValuePtr);
                Logger.DTInfo("End execute assembly '" + assemblyPath + "', type '" + typeName + "', methodName '" + methodName + "'.");
            }
            catch (Exception ex)
            {
                String errorDetails = "Exception: " + ex.Message;
                // Reflection wraps exceptions thrown by the invoked method, so the inner message
                // is usually the method's own error text.
                if (ex.InnerException != null)
                {
                    errorDetails += " Inner exception : " + ex.InnerException.Message;
                }

                MarshalAndLogError("Error executing assembly '" + assemblyPath + "', type '" + typeName + "', methodName '" + methodName + "': ('" + errorDetails + "') ", errorMsgPtr);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Repeated calls return the same pointer until FreeCallback runs.
        /// </summary>
        public static IntPtr GetCallback()
        {
            if (unmanagedCallback == IntPtr.Zero)
            {
                ExecutionDelegate callback = new ExecutionDelegate(Execute);
                callbackHandle = GCHandle.Alloc(callback);
                unmanagedCallback = Marshal.GetFunctionPointerForDelegate( callback ); 
            }
            return unmanagedCallback;
        }

        public static void FreeCallback()
        {
            // IsAllocated prevents freeing a handle twice or freeing one that was never created.
            if( callbackHandle.IsAllocated)
            {
                callbackHandle.Free();
            }
            unmanagedCallback = IntPtr.Zero;
        }
    }

    class NativeImport
    {
        static SetExecutionCallbackDelegate nativeSetExecutionDelegate = null;
        static NativeTraceDelegate nativeTraceDelegate = null;
        static IntPtr nativeDllHandle = IntPtr.Zero;

        /// <summary>
        /// The library is looked up next to this assembly, and the x64 name is chosen when pointers
        /// are 8 bytes. Both exports must resolve; if either is missing, the library is unloaded
        /// again and false is returned.
        /// </summary>
        public static bool Initialize()
        {
            String nativeDllPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (Util.Is64BitProcess)
            {
                nativeDllPath += @"\NativeDotNetHook_x64.dll";
            }
            else
            {
                nativeDllPath += @"\NativeDotNetHook.dll";
            }

            nativeDllHandle = LibDl.IsWindows ? NativeMethods.LoadLibrary(nativeDllPath) : LibDl.LoadLibrary(nativeDllPath);
            if (nativeDllHandle == IntPtr.Zero)
            {
                return false;
            }

            nativeSetExecutionDelegate = (SetExecutionCallbackDelegate)GetDelegate(nativeDllHandle, "SetExecutionCallback", typeof(SetExecutionCallbackDelegate));
            nativeTraceDelegate = (NativeTraceDelegate)GetDelegate(nativeDllHandle, "NativeTrace", typeof(NativeTraceDelegate));

            if (nativeSetExecutionDelegate == null || nativeTraceDelegate == null)
            {
                Cleanup();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true when nothing is loaded, so repeated calls succeed. It clears the delegates
        /// too, since they point into the unloaded library.
        /// </summary>
        public static bool Cleanup()
        {
            if (nativeDllHandle != IntPtr.Zero)
            {
                bool success = LibDl.IsWindows ? NativeMethods.FreeLibrary(nativeDllHandle) : LibDl.FreeLibrary(nativeDllHandle);
                nativeDllHandle = IntPtr.Zero;

                nativeSetExecutionDelegate = null;
                nativeTraceDelegate = null;

                return success;
            }

            return true;
        }

        /// <summary>
        /// Returns null for a missing export instead of throwing, so Initialize can check both
        /// lookups together.
        /// </summary>
        private static Delegate GetDelegate(IntPtr nativeDllHandle, String methodName, Type methodType)
        {
            IntPtr symbol = LibDl.IsWindows ? NativeMethods.GetProcAddress(nativeDllHandle, methodName) : LibDl.GetProcAddress(nativeDllHandle, methodName);
            if (symbol == IntPtr.Zero)
            {
                return null;
            }

            return Marshal.GetDelegateForFunctionPointer(symbol, methodType);
        }

        /// <summary>
        /// Null until Initialize succeeds, and null again after Cleanup.
        /// </summary>
        public static SetExecutionCallbackDelegate SetExecutionCallback
        {
            get
            {
                return nativeSetExecutionDelegate;
            } 
        }

        public static NativeTraceDelegate Trace
        {
            get
            {
                return nativeTraceDelegate;
            } 
        }
    }

    public class DotNetExecutor
    {
        /// <summary>
        /// Serialises cache access, so concurrent native calls load a given path only once.
        /// </summary>
        private static Object _refAsmLock = new Object();
        /// <summary>
        /// Keyed by the exact path string. Failed loads are not stored, so they are tried again on
        /// the next call.
        /// </summary>
        private static Dictionary<String, Assembly> _refAssemblies = new Dictionary<String, Assembly>();

        public static Object Execute(String assemblyPath, String typeName, String methodName, ref object[] args)
        {
            Assembly refAssembly = null;

            // SECURITY CHECK:
            // Just absolute paths allowed
            if (Path.IsPathRooted(assemblyPath))
            {
                lock (_refAsmLock)
                {
                    if (_refAssemblies.ContainsKey(assemblyPath))
                    {
                        refAssembly = _refAssemblies[assemblyPath];
                    }
                    else
                    {
                        try
                        {
                            refAssembly = Assembly.LoadFrom(assemblyPath);
                        }
                        catch (Exception e)
                        {
                            throw new Exception("The assembly '" + assemblyPath + "' cannot be loaded. An exception has occured :(" + e.Message + ")");
                        }
                        _refAssemblies[assemblyPath] = refAssembly;
                    }
                }
            }
            else
            {
                throw new Exception("The assembly '" + assemblyPath + "' cannot be loaded. Only absolute-path assemblies can be loaded");
            }

            // Assembly.GetType needs the namespace-qualified name and returns null, rather than
            // throwing, when the type is absent.
            Type type = refAssembly.GetType(typeName);
            if (type == null)
            {
                throw new Exception("Cannot find type " + typeName + ".");
            }

            // Only public methods are found by name. Overloads sharing the name make GetMethod
            // throw AmbiguousMatchException, which reaches Execute's error report.
            MethodInfo methInfo = type.GetMethod(methodName);
            if (methInfo == null)
            {
                throw new Exception("Cannot find method " + methodName + ".");
            }

            // Arguments are matched by position, and by-ref parameters are updated in args; a void
            // method yields null.
            return methInfo.Invoke(methodName, args);
        }
    }

    /// <summary>
    /// The arguments travel as a VARIANT holding a one-dimension SAFEARRAY of VARIANTs. Mono marshals no
    /// SAFEARRAY, so there the array is read and written by hand (allocated with AllocHGlobal, i.e. malloc).
    /// </summary>
    static class VariantArray
    {
        /// <summary>
        /// VT_ARRAY (0x2000) combined with VT_VARIANT (12) gives 0x200C.
        /// </summary>
        const short VT_ARRAY_VARIANT = 0x2000 | 12;
        static readonly bool IsMono = Type.GetType("Mono.Runtime") != null;
        /// <summary>
        /// A VARIANT is 24 bytes with 8-byte pointers and 16 bytes with 4-byte ones.
        /// </summary>
        static readonly int VariantSize = IntPtr.Size == 8 ? 24 : 16;
        /// <summary>
        /// The SAFEARRAY header holds two shorts and two ints (12 bytes) before pvData, which is
        /// padded to 16 on 64-bit.
        /// </summary>
        static readonly int DataOffset = IntPtr.Size == 8 ? 16 : 12;   // SAFEARRAY.pvData
        /// <summary>
        /// cElements follows pvData: 16 + 8 = 24 on 64-bit, or 12 + 4 = 16 on 32-bit.
        /// </summary>
        static readonly int CountOffset = DataOffset + IntPtr.Size;     // SAFEARRAY.rgsabound[0].cElements

        /// <summary>
        /// Outside Mono, the runtime converts the VARIANT, and a non-array becomes null through as.
        /// On Mono, only VT_ARRAY|VT_VARIANT is accepted, and the SAFEARRAY pointer sits at offset
        /// 8, after the vt field and three reserved words. The lower bound is not read.
        /// </summary>
        public static object[] Read(IntPtr variant)
        {
            if (!IsMono)
                return Marshal.GetObjectForNativeVariant(variant) as object[];

            if (Marshal.ReadInt16(variant) != VT_ARRAY_VARIANT)
                return null;
            IntPtr array = Marshal.ReadIntPtr(variant, 8);
            IntPtr data = Marshal.ReadIntPtr(array, DataOffset);
            // Elements are read at fixed strides; for example, three elements on 64-bit sit at
            // data, data+24 and data+48.
            var values = new object[Marshal.ReadInt32(array, CountOffset)];
            for (int i = 0; i < values.Length; ++i)
                values[i] = Marshal.GetObjectForNativeVariant(data + i * VariantSize);
            return values;
        }

        /// <summary>
        /// On Mono, builds the SAFEARRAY by hand in two AllocHGlobal blocks that this method does
        /// not free.
        /// </summary>
        public static void Write(object[] values, IntPtr variant)
        {
            if (!IsMono)
            {
                Marshal.GetNativeVariantForObject(values, variant);
                return;
            }

            // At least one element's worth is allocated, so an empty array still gets a non-zero
            // data pointer; three values on 64-bit take 72 bytes.
            IntPtr data = Marshal.AllocHGlobal(Math.Max(1, values.Length) * VariantSize);
            for (int i = 0; i < values.Length; ++i)
                Marshal.GetNativeVariantForObject(values[i], data + i * VariantSize);

            // CountOffset + 8 covers the header plus the single bound of cElements and lLbound.
            IntPtr array = Marshal.AllocHGlobal(CountOffset + 8);
            Marshal.WriteInt32(array, 0, 0x0800 << 16 | 1);          // cDims 1, fFeatures FADF_VARIANT
            Marshal.WriteInt32(array, 4, VariantSize);                // cbElements
            Marshal.WriteInt32(array, 8, 0);                          // cLocks
            Marshal.WriteIntPtr(array, DataOffset, data);
            Marshal.WriteInt32(array, CountOffset, values.Length);    // cElements
            Marshal.WriteInt32(array, CountOffset + 4, 0);            // lLbound
            // One 8-byte write sets vt in the low two bytes and zeroes the three reserved words.
            Marshal.WriteInt64(variant, 0, VT_ARRAY_VARIANT);         // vt, reserved words
            Marshal.WriteIntPtr(variant, 8, array);
        }
    }

    class Util
    {
        public static bool Is64BitProcess
        {
            get { return IntPtr.Size == 8; }
        }
    }
}
