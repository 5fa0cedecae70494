/*
 * Searches one WPF visual tree, rooted at the given visual, for the first element a caller's
 * predicate accepts, starting from a screen point, from keyboard focus or from the root. Point and
 * focus searches walk up the visual parents from where they start; the whole-tree search goes down
 * depth first. Positions come back as screen rectangles, or null when the element has no window or
 * isn't shown. Every IVisual handed out wraps a UIElement.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace UiPath.WebAppDotNetHook
{
    /// <summary>
    /// IFrameworkTools over one WPF visual tree, rooted at the root visual of the given window.
    /// </summary>
    internal class WPFTools : IFrameworkTools
    {
        private readonly Visual _root;

        public WPFTools(Visual rootVisual, IntPtr hWnd)
        {
            _root = rootVisual;
            ToolsWindow = hWnd;
        }

        public IntPtr ToolsWindow { get; }

        public IVisual FindElementFromPoint(Point pt, Func<IVisual, bool> matchFunc)
        {
            if (_root == null)
                return null;

            // The screen point is turned into root coordinates first; HitTest gives the topmost
            // visual there, or null when nothing is hit, which yields null.
            var hit = VisualTreeHelper.HitTest(_root, _root.PointFromScreen(pt));
            return FindMatchingAncestor(hit?.VisualHit, matchFunc);
        }

        public IVisual FindElementFromFocus(Func<IVisual, bool> matchFunc)
        {
            var focused = Keyboard.FocusedElement as DependencyObject;
            // Keyboard focus is shared across the thread, so focus inside another window's tree is
            // ignored here.
            if (focused == null || _root == null || !_root.IsAncestorOf(focused))
                return null;

            return FindMatchingAncestor(focused, matchFunc);
        }

        public IVisual FindElement(Func<IVisual, bool> matchFunc)
        {
            return _root == null ? null : FindElement(_root, matchFunc);
        }

        public Rect? GetTopmostWindowPosition(IVisual element)
        {
            // Null when the element isn't hosted in a Window.
            var window = Window.GetWindow(element.RawElement as DependencyObject);
            if (window == null)
                return null;

            return new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight);
        }

        public Rect? GetElementPosition(IVisual element)
        {
            var uiElement = element.RawElement as UIElement;
            // Without a presentation source the element isn't connected to a screen and
            // PointToScreen would throw, so null is returned instead.
            if (uiElement == null || PresentationSource.FromVisual(uiElement) == null)
                return null;

            // Screen position of the element's top-left corner with its rendered size.
            return new Rect(uiElement.PointToScreen(new Point(0, 0)), uiElement.RenderSize);
        }

        public IVisual CreateVisualFromRaw(object elem)
        {
            return WPFVisual.Create(elem as UIElement);
        }

        /// <summary>
        /// Pre-order and depth first, returning the first match; nodes that aren't UIElements are
        /// not tested, but their children are still searched.
        /// </summary>
        private static IVisual FindElement(DependencyObject node, Func<IVisual, bool> matchFunc)
        {
            if (node is UIElement uiElement)
            {
                var visual = WPFVisual.Create(uiElement);
                if (matchFunc(visual))
                    return visual;
            }

            var count = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < count; ++i)
            {
                var found = FindElement(VisualTreeHelper.GetChild(node, i), matchFunc);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// Stops at the first accepted UIElement, starting with the node itself and going up to the
        /// tree's top.
        /// </summary>
        private static IVisual FindMatchingAncestor(DependencyObject node, Func<IVisual, bool> matchFunc)
        {
            for (; node != null; node = VisualTreeHelper.GetParent(node))
            {
                if (node is UIElement uiElement)
                {
                    var visual = WPFVisual.Create(uiElement);
                    if (matchFunc(visual))
                        return visual;
                }
            }
            return null;
        }
    }
}
