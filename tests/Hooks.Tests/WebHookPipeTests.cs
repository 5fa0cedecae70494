using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Hooks.Tests
{
    /// <summary>
    /// 015's pipe requests, as the example's requests.txt sends them on page.html (customIds 1..13 are the elements
    /// named by id there, in order: name, email, express, size, extras, code, send, status, note, orders, apple,
    /// pearQty, help). The browser is at (30,30) on the screen.
    /// </summary>
    [Collection(nameof(HookHostRun))]
    public class WebHookPipeTests
    {
        private readonly HookHostRun _run;

        public WebHookPipeTests(HookHostRun run)
        {
            _run = run;
        }

        /// <summary>
        /// Every request must come back with resultCode 1. Tests that expect a failure code call
        /// _run.Answer directly instead.
        /// </summary>
        private JObject Answer(string request)
        {
            var answer = _run.Answer(request);
            Assert.Equal(1, (int)answer["resultCode"]);
            return answer;
        }

        [Fact]
        public void HandshakeAndBrowsersMatchingAttributes()
        {
            // The handshake must succeed before the browser searches below.
            Assert.Equal(1, (int)Answer("32 {}")["retCode"]);
            // The title pattern ends in a wildcard, so any title starting with "Order" matches.
            // Browser 0 is the one found.
            var found = Answer("41 {\"index\": 1, \"attrMap\": {\"title\": \"Order*\"}}");
            Assert.Equal((1, "0", 1), ((int)found["retCode"], (string)found["browserId"], (int)found["isBrowserReady"]));
            // A pattern that matches no open browser gives retCode 0, not a failed resultCode.
            Assert.Equal(0, (int)Answer("41 {\"index\": 1, \"attrMap\": {\"title\": \"Invoice*\"}}")["retCode"]);
            // after Send the page has changed its own title
            Assert.Equal(1, (int)Answer("41 {\"index\": 1, \"attrMap\": {\"title\": \"Order sent\"}}")["retCode"]);
            // maxElems is an upper bound. The test browser is the only window, so exactly one
            // result comes back.
            var all = (JArray)Answer("42 {\"maxElems\": 5, \"attrMap\": {}}")["results"];
            Assert.Equal("0", (string)all.Single()["m_customId"]);
            // These are left, top, right and bottom in screen pixels. The link check below
            // compares one link's [2] with the next one's [0]. This is a 980 by 700 window at
            // (30,30).
            Assert.Equal(new[] { 30, 30, 1010, 730 }, all[0]["m_position"].ToObject<int[]>());
        }

        [Fact]
        public void AttributesAndElements()
        {
            // An empty customId addresses the document itself rather than an element.
            Assert.Equal("Order form", (string)Answer("10 {\"customId\": \"\", \"attrName\": \"title\"}")["attrValue"]);
            Assert.EndsWith("/page.html", (string)Answer("10 {\"customId\": \"\", \"attrName\": \"url\"}")["attrValue"]);
            var byId = Answer("3 {\"id\": \"email\"}");
            Assert.Equal(("2", 1, 1), ((string)byId["customId"], (int)byId["isDocumentReady"], (int)byId["isBrowserReady"]));
            Assert.Equal("Name", (string)Answer("10 {\"customId\": \"1\", \"attrName\": \"aaname\"}")["attrValue"]);
            // The help link has no name attribute, so its value is an empty string rather than a
            // missing entry.
            Assert.Equal(new[] { "name", "email", "" }, Answer("38 {\"customIdList\": [\"1\", \"2\", \"13\"], \"attributeName\": \"name\"}")["attributeValues"].ToObject<string[]>());
            Assert.Equal(new[] { "Ada", "Medium", "Apple" }, Answer("39 {\"customIdList\": [\"1\", \"4\", \"11\"], \"getFullText\": 0}")["htmlValues"].ToObject<string[]>());
            var links = (JArray)Answer("9 {\"customId\": \"\", \"tag\": \"a\", \"attrMap\": {}, \"maxElems\": 5}")["results"];
            // The second link is not among the thirteen elements named by id, so the search gives
            // it the next free id, 14.
            Assert.Equal(new[] { "13", "14" }, links.Select(l => (string)l["m_customId"]));
            // Screen coordinates: the first link starts right of the browser's left edge and ends
            // before the second link begins.
            Assert.True((int)links[0]["m_position"][0] > 30 && (int)links[0]["m_position"][2] <= (int)links[1]["m_position"][0]);
            Assert.Equal(new JValue(true), Answer("35 {}")["result"]);
            Assert.Equal(new JValue(true), Answer("37 {}")["result"]);
        }

        [Fact]
        public void FormScripts()
        {
            Assert.Equal("ada@example.org", (string)Answer("5 {\"customId\": \"2\", \"getFullText\": 0}")["value"]);
            Assert.Equal(1, (int)Answer("11 {\"customId\": \"3\", \"check\": 1}")["retCode"]);
            // A checked box reads back as "1".
            Assert.Equal("1", (string)Answer("10 {\"customId\": \"3\", \"attrName\": \"checked\"}")["attrValue"]);
            Assert.Equal(new[] { "Medium" }, Answer("12 {\"customId\": \"4\"}")["items"].ToObject<string[]>());
            Assert.Equal(1, (int)Answer("13 {\"customId\": \"5\", \"items\": [\"Card\", \"Insurance\"]}")["retCode"]);
            // Setting the selection replaces it, so exactly the two items sent are read back.
            Assert.Equal(new[] { "Card", "Insurance" }, Answer("12 {\"customId\": \"5\"}")["items"].ToObject<string[]>());
            // the click ran the button's handler
            Assert.Equal("Sent for Ada", (string)Answer("5 {\"customId\": \"8\", \"getFullText\": 0}")["value"]);
            Assert.Equal("input", (string)Answer("19 {}")["tag"]);
            // The script gets the element and the request's input. Its return value comes back as
            // a string.
            Assert.Equal("Grace!", (string)Answer("23 {\"customId\": \"1\", \"jsCode\": \"function(e, input) { return e.value + input; }\", \"input\": \"!\"}")["output"]);
            // the scripts' page-wide context is named after the product version (21.10.30.58966 in the version resource)
            Assert.Equal("true", (string)Answer("23 {\"customId\": \"1\", \"jsCode\": \"function(e) { return 'g_uipath_cefSharp_21_10_30_58966' in window; }\"}")["output"]);
        }

        [Fact]
        public void LayoutScripts()
        {
            // With useClientCoordinates 0 the rectangle is in screen pixels, so it lies right of
            // the browser's left edge at 30.
            var rect = Answer("4 {\"customId\": \"1\", \"scrollIntoView\": 0, \"useClientCoordinates\": 0}");
            Assert.True((int)rect["left"] > 30 && (int)rect["right"] > (int)rect["left"] && (int)rect["bottom"] > (int)rect["top"]);
            var pear = Answer("22 {\"customId\": \"10\", \"text\": \"Pear\"}");
            Assert.True((int)pear["top"] > (int)rect["bottom"] && (int)pear["right"] > (int)pear["left"]);
            // (45,45) on the screen is 15 pixels inside the page, where the heading sits.
            Assert.Equal("h1", (string)Answer("14 {\"x\": 45, \"y\": 45}")["tag"]);
            Assert.Equal("Order form", (string)Answer("21 {\"left\": 30, \"top\": 30, \"right\": 400, \"bottom\": 80}")["text"]);
            // The note element (9) is hidden on the page.
            Assert.Equal(0, (int)Answer("52 {\"customId\": \"9\"}")["isVisible"]);
            Assert.Equal(1, (int)Answer("52 {\"customId\": \"1\"}")["isVisible"]);
            Assert.Equal(1, (int)Answer("40 {\"customId\": \"13\"}")["retCode"]);
            // At ratio 1, page pixels equal screen pixels, so the screen offsets above need no
            // scaling.
            Assert.Equal(1.0, (double)Answer("25 {}")["devicePixelRatio"]);
        }

        [Fact]
        public void StructureAndExtractionScripts()
        {
            Assert.Equal(2, (int)Answer("2 {\"customId\": \"2\"}")["index"]);
            Assert.Equal(1, (int)Answer("15 {\"customId\": \"1\"}")["isValid"]);
            Assert.Equal("How to order", (string)Answer("16 {\"customId\": \"13\"}")["attributes"]["title"]);
            Assert.Contains("name", Answer("17 {\"customId\": \"1\"}")["attrNames"].ToObject<string[]>());
            Assert.Equal(new[] { "Small", "Medium", "Large" }, Answer("24 {\"customId\": \"4\", \"attrName\": \"innertext\"}")["values"].ToObject<string[]>());
            // Ancestors come nearest first and end at html.
            Assert.Equal(new[] { "tr", "tbody", "table", "body", "html" }, Answer("34 {\"customId\": \"11\"}")["ancestors"].Select(a => (string)a["tag"]));
            Assert.Equal(1, (int)Answer("36 {\"customId\": \"6\"}")["isDisabled"]);
            Assert.Equal("Pear", (string)Answer("43 {\"customId\": \"10\", \"maxRows\": 0}")["rows"][2][0]);
            Assert.Equal(new[] { "Item", "Qty", "Price" }, Answer("44 {\"customId\": \"11\"}")["metadata"]["columns"].ToObject<string[]>());
            // pearQty (12) is not in the column of apple (11), so it starts a new column.
            Assert.Equal(1, (int)Answer("45 {\"customId\": \"12\", \"columnIds\": [\"11\"]}")["isNewColumn"]);
            Assert.Equal(1, (int)Answer("46 {\"customId\": \"7\", \"eventName\": \"click\"}")["retCode"]);
            Assert.Equal(new[] { "Item", "Qty", "Price" }, Answer("47 {\"customId\": \"10\"}")["labels"].ToObject<string[]>());
        }

        [Fact]
        public void MalformedRequestsAnswerTheirResultCode()
        {
            // 3: the text after the id is not JSON.
            Assert.Equal(3, (int)_run.Answer("{not json")["resultCode"]);
            // 4: the envelope has no inputJson.
            Assert.Equal(4, (int)_run.Answer("{\"browserWnd\": \"$browserWnd\", \"browserId\": \"$browserId\", \"messageId\": \"10\"}")["resultCode"]);
            // 5: message 0 is not a known request.
            Assert.Equal(5, (int)_run.Answer("0 {}")["resultCode"]);
            // 6: browser 99 is not open.
            Assert.Equal(6, (int)_run.Answer("{\"browserWnd\": \"$browserWnd\", \"browserId\": \"99\", \"messageId\": \"10\", \"inputJson\": \"{}\"}")["resultCode"]);
            // the document's offsets are found, the search itself cannot make its script: its own code, not Success
            Assert.Equal(15, (int)_run.Answer("9 not json")["resultCode"]);
        }
    }
}
