/*
 * Immutable name, value and kind that HttpRequestMessageBuilder collects and later sorts into URI
 * segments, query parameters or headers.
 */
namespace UiPath.Portal.Client.Core
{
    public class HttpRequestMessageValue
    {
        public HttpRequestMessageValue(string name, string value, HttpRequestMessageValueKind kind)
        {
            Name = name;
            Value = value;
            Kind = kind;
        }

        public string Name { get; }
        public string Value { get; }
        public HttpRequestMessageValueKind Kind { get; }
    }
}
