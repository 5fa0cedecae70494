/*
 * Searches one WinForms control tree, rooted at the given control, for the first control a
 * caller's predicate accepts, starting from a screen point, from the active control or from the
 * root. Point and focus searches walk up the parents from the deepest control found; the
 * whole-tree search goes down depth first. Positions are returned as WPF Rects in screen
 * coordinates. Every IVisual handed out wraps a Control.
 */
using System;
using System.Windows;
using System.Windows.Forms;

namespace UiPath.WebAppDotNetHook
{
    /// <summary>
    /// IFrameworkTools over one WinForms control tree, rooted at the control of the given window.
    /// </summary>
    internal class WinFormsTools : IFrameworkTools
    {
        private readonly Control _root;

        public WinFormsTools(Control control, IntPtr hWnd)
        {
            _root = control;
            ToolsWindow = hWnd;
        }

        public IntPtr ToolsWindow { get; }

        public IVisual FindElementFromPoint(System.Windows.Point pt, Func<IVisual, bool> matchFunc)
        {
            // The WPF point's coordinates are truncated to whole pixels.
            var screenPt = new System.Drawing.Point((int)pt.X, (int)pt.Y);
            // Points outside the root's client area on screen give null without a search.
            if (!_root.RectangleToScreen(_root.ClientRectangle).Contains(screenPt))
                return null;

            var hit = _root;
            // GetChildAtPoint looks only one level down, so the loop repeats it: a point over a
            // button in a panel in the root goes root, panel, button, then stops when no child is
            // found.
            for (var child = hit; child != null; child = hit.GetChildAtPoint(hit.PointToClient(screenPt)))
                hit = child;

            return FindMatchingAncestor(hit, matchFunc);
        }

        public IVisual FindElementFromFocus(Func<IVisual, bool> matchFunc)
        {
            Control focused = _root;
            // Follows the chain of active controls through nested containers down to the innermost
            // one; with none, the search starts at the root.
            while (focused is ContainerControl container && container.ActiveControl != null)
                focused = container.ActiveControl;

            return FindMatchingAncestor(focused, matchFunc);
        }

        public IVisual FindElement(Func<IVisual, bool> matchFunc)
        {
            return FindElement(_root, matchFunc);
        }

        public Rect? GetTopmostWindowPosition(IVisual element)
        {
            var control = element.RawElement as Control;
            // Controls without a top-level parent fall back to themselves.
            var top = control?.TopLevelControl ?? control;
            return top == null ? (Rect?)null : ToRect(top.Bounds);
        }

        public Rect? GetElementPosition(IVisual element)
        {
            var control = element.RawElement as Control;
            // The client area, without borders, converted to screen coordinates.
            return control == null ? (Rect?)null : ToRect(control.RectangleToScreen(control.ClientRectangle));
        }

        public IVisual CreateVisualFromRaw(object elem)
        {
            return WinFormsVisual.Create(elem as Control);
        }

        /// <summary>
        /// Pre-order and depth first: the root is tested before its children and the first match
        /// wins.
        /// </summary>
        private static IVisual FindElement(Control control, Func<IVisual, bool> matchFunc)
        {
            var visual = WinFormsVisual.Create(control);
            if (matchFunc(visual))
                return visual;

            foreach (Control child in control.Controls)
            {
                var found = FindElement(child, matchFunc);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// Tests the control itself, then each parent up to the top of the tree.
        /// </summary>
        private static IVisual FindMatchingAncestor(Control control, Func<IVisual, bool> matchFunc)
        {
            for (; control != null; control = control.Parent)
            {
                var visual = WinFormsVisual.Create(control);
                if (matchFunc(visual))
                    return visual;
            }
            return null;
        }

        private static Rect ToRect(System.Drawing.Rectangle r)
        {
            return new Rect(r.Left, r.Top, r.Width, r.Height);
        }
    }
}
