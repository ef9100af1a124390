/*
 * Holds an outgoing HTTP response in public fields; a new instance starts as status 200 "OK" and
 * text/plain, with IncludeContentType true and an empty, non-null header dictionary.
 */
using System.Collections.Generic;

namespace FoxServer
{
    public class HttpResponse
    {
        public int StatusCode;
        public string StatusMessage;
        public string ContentType;
        public string FilePath;
        public byte[] BinaryData;
        public string Content;
        public string Location;
        public Dictionary<string, string> Headers;
        public bool IncludeContentType;

        public HttpResponse()
        {
            this.StatusCode = 200;
            this.StatusMessage = "OK";
            this.ContentType = "text/plain";
            this.Headers = new Dictionary<string, string>();
            this.IncludeContentType = true;
        }
    }
}
