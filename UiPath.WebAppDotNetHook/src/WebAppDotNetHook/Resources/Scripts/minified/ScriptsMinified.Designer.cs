namespace WebAppDotNetHook.Resources.Scripts.minified {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class ScriptsMinified {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal ScriptsMinified() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("WebAppDotNetHook.Resources.Scripts.minified.ScriptsMinified", typeof(ScriptsMinified).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string aaname {
            get {
                return ResourceManager.GetString("aaname", resourceCulture);
            }
        }

        internal static string AttributeValue {
            get {
                return ResourceManager.GetString("AttributeValue", resourceCulture);
            }
        }
        
        internal static string Background {
            get {
                return ResourceManager.GetString("Background", resourceCulture);
            }
        }
        
        internal static string BackgroundDebug {
            get {
                return ResourceManager.GetString("BackgroundDebug", resourceCulture);
            }
        }
        
        internal static string BrowserMatchesWithAttributes {
            get {
                return ResourceManager.GetString("BrowserMatchesWithAttributes", resourceCulture);
            }
        }
        
        internal static string CheckHtmlElem {
            get {
                return ResourceManager.GetString("CheckHtmlElem", resourceCulture);
            }
        }
        
        internal static string ChromeSpecific {
            get {
                return ResourceManager.GetString("ChromeSpecific", resourceCulture);
            }
        }
        
        internal static string ClickHtmlElem {
            get {
                return ResourceManager.GetString("ClickHtmlElem", resourceCulture);
            }
        }
        
        internal static string Constants {
            get {
                return ResourceManager.GetString("Constants", resourceCulture);
            }
        }
        
        internal static string ContentCommon {
            get {
                return ResourceManager.GetString("ContentCommon", resourceCulture);
            }
        }
        
        internal static string ContentLoader {
            get {
                return ResourceManager.GetString("ContentLoader", resourceCulture);
            }
        }
        
        internal static string cross_browser {
            get {
                return ResourceManager.GetString("cross-browser", resourceCulture);
            }
        }
        
        internal static string CrossOriginBackground {
            get {
                return ResourceManager.GetString("CrossOriginBackground", resourceCulture);
            }
        }
        
        internal static string CrossOriginContent {
            get {
                return ResourceManager.GetString("CrossOriginContent", resourceCulture);
            }
        }
        
        internal static string CustomIdCache {
            get {
                return ResourceManager.GetString("CustomIdCache", resourceCulture);
            }
        }
        
        internal static string DocumentList {
            get {
                return ResourceManager.GetString("DocumentList", resourceCulture);
            }
        }
        
        internal static string ExtractData {
            get {
                return ResourceManager.GetString("ExtractData", resourceCulture);
            }
        }
        
        internal static string ExtractDataTools {
            get {
                return ResourceManager.GetString("ExtractDataTools", resourceCulture);
            }
        }
        
        internal static string ExtractMetadata {
            get {
                return ResourceManager.GetString("ExtractMetadata", resourceCulture);
            }
        }
        
        internal static string ExtractMetadataTools {
            get {
                return ResourceManager.GetString("ExtractMetadataTools", resourceCulture);
            }
        }
        
        internal static string GetFocusedHtmlElement {
            get {
                return ResourceManager.GetString("GetFocusedHtmlElement", resourceCulture);
            }
        }
        
        internal static string GetHtmlAncestryInfo {
            get {
                return ResourceManager.GetString("GetHtmlAncestryInfo", resourceCulture);
            }
        }
        
        internal static string GetHtmlAttribute {
            get {
                return ResourceManager.GetString("GetHtmlAttribute", resourceCulture);
            }
        }
        
        internal static string GetHtmlAttributesList {
            get {
                return ResourceManager.GetString("GetHtmlAttributesList", resourceCulture);
            }
        }
        
        internal static string GetHtmlAttrValuesList {
            get {
                return ResourceManager.GetString("GetHtmlAttrValuesList", resourceCulture);
            }
        }
        
        internal static string GetHtmlCollectionById {
            get {
                return ResourceManager.GetString("GetHtmlCollectionById", resourceCulture);
            }
        }
        
        internal static string GetHtmlDevicePixelRatio {
            get {
                return ResourceManager.GetString("GetHtmlDevicePixelRatio", resourceCulture);
            }
        }
        
        internal static string GetHtmlElemById {
            get {
                return ResourceManager.GetString("GetHtmlElemById", resourceCulture);
            }
        }
        
        internal static string GetHtmlFromPoint {
            get {
                return ResourceManager.GetString("GetHtmlFromPoint", resourceCulture);
            }
        }
        
        internal static string GetHtmlIndex {
            get {
                return ResourceManager.GetString("GetHtmlIndex", resourceCulture);
            }
        }
        
        internal static string GetHtmlRectangle {
            get {
                return ResourceManager.GetString("GetHtmlRectangle", resourceCulture);
            }
        }
        
        internal static string GetHtmlValue {
            get {
                return ResourceManager.GetString("GetHtmlValue", resourceCulture);
            }
        }
        
        internal static string GetRectFromText {
            get {
                return ResourceManager.GetString("GetRectFromText", resourceCulture);
            }
        }
        
        internal static string GetSapFioriAllColLabels {
            get {
                return ResourceManager.GetString("GetSapFioriAllColLabels", resourceCulture);
            }
        }
        
        internal static string GetSelectorAttributeNames {
            get {
                return ResourceManager.GetString("GetSelectorAttributeNames", resourceCulture);
            }
        }
        
        internal static string GetTextFromScreenRect {
            get {
                return ResourceManager.GetString("GetTextFromScreenRect", resourceCulture);
            }
        }
        
        internal static string HtmlContentWalker {
            get {
                return ResourceManager.GetString("HtmlContentWalker", resourceCulture);
            }
        }
        
        internal static string HtmlGetSelectedItems {
            get {
                return ResourceManager.GetString("HtmlGetSelectedItems", resourceCulture);
            }
        }
        
        internal static string HtmlSetSelectedItems {
            get {
                return ResourceManager.GetString("HtmlSetSelectedItems", resourceCulture);
            }
        }
        
        internal static string HtmlTools {
            get {
                return ResourceManager.GetString("HtmlTools", resourceCulture);
            }
        }
        
        internal static string IgnoreNextKeystrokeEvent {
            get {
                return ResourceManager.GetString("IgnoreNextKeystrokeEvent", resourceCulture);
            }
        }
        
        internal static string InjectAndRunJs {
            get {
                return ResourceManager.GetString("InjectAndRunJs", resourceCulture);
            }
        }
        
        internal static string IsHtmlElemDisabled {
            get {
                return ResourceManager.GetString("IsHtmlElemDisabled", resourceCulture);
            }
        }
        
        internal static string IsHtmlElemValid {
            get {
                return ResourceManager.GetString("IsHtmlElemValid", resourceCulture);
            }
        }
        
        internal static string IsHtmlVisible {
            get {
                return ResourceManager.GetString("IsHtmlVisible", resourceCulture);
            }
        }
        
        internal static string IsSamplePartOfANewColumn {
            get {
                return ResourceManager.GetString("IsSamplePartOfANewColumn", resourceCulture);
            }
        }
        
        internal static string KeyboardEvents {
            get {
                return ResourceManager.GetString("KeyboardEvents", resourceCulture);
            }
        }
        
        internal static string KeyboardEventsDebugger {
            get {
                return ResourceManager.GetString("KeyboardEventsDebugger", resourceCulture);
            }
        }
        
        internal static string Loader {
            get {
                return ResourceManager.GetString("Loader", resourceCulture);
            }
        }
        
        internal static string MouseEvents {
            get {
                return ResourceManager.GetString("MouseEvents", resourceCulture);
            }
        }
        
        internal static string NavigationCommand {
            get {
                return ResourceManager.GetString("NavigationCommand", resourceCulture);
            }
        }
        
        internal static string PageContextTools {
            get {
                return ResourceManager.GetString("PageContextTools", resourceCulture);
            }
        }
        
        internal static string popup {
            get {
                return ResourceManager.GetString("popup", resourceCulture);
            }
        }
        
        internal static string ProxyCall {
            get {
                return ResourceManager.GetString("ProxyCall", resourceCulture);
            }
        }
        
        internal static string ResultsCollection {
            get {
                return ResourceManager.GetString("ResultsCollection", resourceCulture);
            }
        }
        
        internal static string SalesForce {
            get {
                return ResourceManager.GetString("SalesForce", resourceCulture);
            }
        }
        
        internal static string SapFiori {
            get {
                return ResourceManager.GetString("SapFiori", resourceCulture);
            }
        }
        
        internal static string ScrollIntoView {
            get {
                return ResourceManager.GetString("ScrollIntoView", resourceCulture);
            }
        }
        
        internal static string SelectorTools {
            get {
                return ResourceManager.GetString("SelectorTools", resourceCulture);
            }
        }
        
        internal static string SetFocusedHtmlElement {
            get {
                return ResourceManager.GetString("SetFocusedHtmlElement", resourceCulture);
            }
        }
        
        internal static string SetHtmlAttribute {
            get {
                return ResourceManager.GetString("SetHtmlAttribute", resourceCulture);
            }
        }
        
        internal static string ShadowDom {
            get {
                return ResourceManager.GetString("ShadowDom", resourceCulture);
            }
        }
        
        internal static string SimulateEvent {
            get {
                return ResourceManager.GetString("SimulateEvent", resourceCulture);
            }
        }
        
        internal static string Tools {
            get {
                return ResourceManager.GetString("Tools", resourceCulture);
            }
        }
        
        internal static string Trace {
            get {
                return ResourceManager.GetString("Trace", resourceCulture);
            }
        }
        
        internal static string VisibilityTools {
            get {
                return ResourceManager.GetString("VisibilityTools", resourceCulture);
            }
        }
        
        internal static string Webdriver {
            get {
                return ResourceManager.GetString("Webdriver", resourceCulture);
            }
        }
        
        internal static string Wrap {
            get {
                return ResourceManager.GetString("Wrap", resourceCulture);
            }
        }
        
        internal static string WrapCefSharp {
            get {
                return ResourceManager.GetString("WrapCefSharp", resourceCulture);
            }
        }
        
        internal static string WrapCleanupCefSharp {
            get {
                return ResourceManager.GetString("WrapCleanupCefSharp", resourceCulture);
            }
        }
        
        internal static string WriteTextHtmlElem {
            get {
                return ResourceManager.GetString("WriteTextHtmlElem", resourceCulture);
            }
        }
    }
}
