/*
 * Reflection helpers over the assemblies loaded in the current app domain: they report which
 * assembly simple names are present and find a type by its full name.
 */
using System;
using System.Reflection;

namespace UiPath.WebAppDotNetHook
{
    internal static class CSharpTools
    {
        public static bool CurrentDomainContainsAnyAssembly(string[] assemblyNames)
        {
            // True if any flag returned for the names is set; an empty name array gives false.
            return Array.Exists(CurrentDomainContainsAssemblies(assemblyNames), entry => entry);
        }
        public static bool[] CurrentDomainContainsAssemblies(string[] assemblyNames)
        {
            // The flags follow the order of assemblyNames. The comparison is exact and
            // case-sensitive on the simple name, so "CefSharp.Wpf" does not match "cefsharp.wpf".
            var res = new bool[assemblyNames.Length];
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();

            foreach (Assembly entry in assemblies)
            {
                var name = entry.GetName().Name;

                var len = assemblyNames.Length;
                for (int i = 0; i < len; ++i)
                {
                    if (name == assemblyNames[i])
                        res[i] = true;
                }
            }

            return res;
        }

        public static Type GetTypeFromCurrentAppDomain(string typeName)
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();

            // Assemblies are scanned in the order the domain returns them, and the first type with
            // a matching full name is returned.
            foreach (Assembly entry in assemblies)
            {
                Type[] types;
                try
                {
                    types = entry.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    // the types that did load; the others are null
                    types = ex.Types;
                }
                foreach(Type t in types)
                {
                    //early termination
                    if (t != null && t.FullName == typeName)
                    {
                        return t;
                    }
                }
            }
            return null;
        }
    }
}
