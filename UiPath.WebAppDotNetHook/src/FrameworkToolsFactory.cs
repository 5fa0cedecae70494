using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using UiPath.ManagedDotNetHook;

namespace UiPath.WebAppDotNetHook
{
    /// <summary>
    /// The C# code's job is to find browsers and deliver their position, and support basic queries about the
    /// browser's DOM.
    /// 
    /// To do this reliably it has to traverse the widget chain to find embedded browsers in C#. While this is
    /// somewhat done in the C++ module we have to also do it in the C# module because of resizing issues that
    /// we can only capture in c#.
    /// 
    /// Unfortunately this means there's a lot of variables and classes that each need to know about an instance
    /// of a windows Control. Because WPF and WinForms weren't hierarchically designed (they're both subclasses
    /// of MarshalByRef, but past this there is no class hierarchy design in identifying their unique attributes).
    /// 
    /// Thus, the FrameworkTools class was born, which specifies a set of contracts that the underlying Control
    /// classes must satisfy. Then, the contracts are realized in WPFTools and WinFormsTools. 
    /// 
    /// But the creation of these classes was haphazard, and requires different logic each time since each framework
    /// (WPF vs WinFormsTools) uses different methods. Worst, each window handle typically is colocated with a control
    /// class. Thus, when getting the parent of a window through GetParent the parent control does not have the same
    /// handle as said parent.
    /// 
    /// This class encapsulates all the logic to create a correct framework tool set for any given window handle.
    /// </summary>
    class FrameworkToolsFactory
    {
        private const string WpfAssemblyName = "PresentationCore";
        private const string WinFormsAssemblyName = "System.Windows.Forms";

        [MethodImpl(MethodImplOptions.NoOptimization)]
        public static IFrameworkTools CreateTools(IntPtr hWnd)
        {
            // Flags come back in the order of the names array: index 0 is WPF and index 1 is
            // WinForms.
            var assemblyFlags = CSharpTools.CurrentDomainContainsAssemblies(new[] { WpfAssemblyName, WinFormsAssemblyName });

            // Anything other than exactly two flags cannot be mapped onto the two frameworks, so
            // no tools are built.
            if (assemblyFlags == null || assemblyFlags.Length != 2)
            {
                Logger.DTInfo($"{nameof(CreateTools)} - invalid result from {nameof(CSharpTools.CurrentDomainContainsAssemblies)}.");
                return null;
            }

            bool wpfLoaded = assemblyFlags[0], winformsLoaded = assemblyFlags[1];
            if (!wpfLoaded && !winformsLoaded)
            {
                Logger.DTWarning($"{nameof(CreateTools)} failed - known frameworks are not loaded.");
                return null;
            }

            // invariant: WPF, or WinForms is loaded *and* hWnd is valid.
            var noHandle = new IntPtr(0);

            // track the potential tools.
            IFrameworkTools wpfChild = null, formsChild = null;

            // while a tool doesn't purely exist because a handle doesn't exist, iterate up the parent hierarchy
            var wndIterator = hWnd;
            int iterations = 0;
            // The walk ends at a zero handle, which means the top of the parent chain, or after
            // 100 levels, whichever comes first.
            while (iterations < 100 && wndIterator != noHandle)
            {
                // A framework is only probed when its assembly is already loaded in the domain.
                var toolForWpf = (wpfLoaded) ? CreateWpf(wndIterator) : null;
                var toolForWinForms = (winformsLoaded) ? CreateWinForms(wndIterator) : null;

                // Example: the chain A (WinForms), B (WinForms), C (WPF) stops at C. formsChild
                // then holds B's tool, the highest handle still purely WinForms. A level with
                // neither tool breaks only if an earlier level produced one.
                if ((formsChild != null && (toolForWpf != null || toolForWinForms == null)) || // WinForms child found; this handle is no longer purely WinForms.
                    (wpfChild != null && (toolForWinForms != null || toolForWpf == null))) // WPF child found; this handle is no longer purely WPF.
                {
                    // once our chain sees a branch we should stop iterating. We're now in the right tool
                    // branch and further iterating can only jump us up into the wrong branch.
                    break;
                }

                // category: either toolForWpf or toolForWinForms can be null.
                wpfChild = toolForWpf;
                formsChild = toolForWinForms;

                // Both candidates were overwritten above. After a level with no tool at all, the
                // search continues upward from scratch.
                wndIterator = Win32Native.GetParent(wndIterator);
                ++iterations;
            }

            // The count reaches 100 only when the level limit ended the loop, not a break or a
            // zero parent.
            if (iterations >= 100)
            {
                Logger.DTWarning($"{nameof(CreateTools)} hit the iteration limit of {100}");
            }

            // WPF's browser priority lower right now. Can reorder here if needed. We don't support per-window interaction
            // rules.
            var result = (wpfChild != null) ? wpfChild : formsChild;
            // Null goes back to the caller; the warning is diagnostic only.
            if (result == null)
            {
                Logger.DTWarning($"{nameof(CreateTools)} failed - no compatible helper available.");
            }

            return result;
        }

        private static IFrameworkTools CreateWpf(IntPtr hWnd)
        {
            // FromHwnd returns null when the handle does not belong to a WPF HwndSource.
            var src = System.Windows.Interop.HwndSource.FromHwnd(hWnd);
            if (src == null)
            {
                return null;
            }

            Logger.DTInfo($"{nameof(CreateTools)} - creating WPFTools.");
            return new WPFTools(src.RootVisual, hWnd);
        }

        private static IFrameworkTools CreateWinForms(IntPtr hWnd)
        {
            // FromChildHandle returns the nearest control containing the handle, which may own a
            // parent window. The tools still receive the original hWnd.
            var winFormControl = Control.FromChildHandle(hWnd);
            if (winFormControl == null)
            {
                return null;
            }

            Logger.DTInfo($"{nameof(CreateTools)} - creating WinFormsTools.");
            return new WinFormsTools(winFormControl, hWnd);
        }
    }
}
