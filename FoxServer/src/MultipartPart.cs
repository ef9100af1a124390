/*
 * Models parsed request data. MultipartPart holds one field or file of a multipart form.
 * RequestData gathers the headers, the query and route parameters, the raw and parsed body, and
 * the multipart parts grouped by field name.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace FoxServer
{
    /// <summary>
    /// Represents a part of a multipart form data request
    /// </summary>
    public class MultipartPart
    {
        public string Name { get; set; }
        public string FileName { get; set; }
        public byte[] Content { get; set; }
        public string ContentType { get; set; }
        public string ContentAsText { get; set; }
        public bool IsFile { get; set; }

        /// <summary>
        /// IsFile must be set before calling this, because it decides whether a text copy is made.
        /// Files and null content get an empty ContentAsText.
        /// </summary>
        public void SetContent(byte[] contentBytes)
        {
            this.Content = contentBytes;
            if (!this.IsFile && contentBytes != null)
            {
                try 
                {
                    // The bytes are decoded as UTF-8 and trimmed, so a field sent as " 42\r\n"
                    // reads as "42".
                    this.ContentAsText = System.Text.Encoding.UTF8.GetString(contentBytes).Trim();
                }
                catch 
                {
                    this.ContentAsText = "";
                }
            }
            else 
            {
                this.ContentAsText = "";
            }
        }
    }

    public class RequestData
    {
        public Dictionary<string, string> Headers { get; set; }
        public Dictionary<string, string> QueryParams { get; set; }
        public Dictionary<string, object> RouteParams { get; set; }
        public string Body { get; set; }
        public object ParsedBody { get; set; }
        public string ContentType { get; set; }
        /// <summary>
        /// Each name maps to a list, so more than one part can share the same field name.
        /// </summary>
        public Dictionary<string, List<MultipartPart>> MultipartData { get; set; }

        /// <summary>
        /// All four collections start empty rather than null, while Body, ParsedBody and
        /// ContentType start as null.
        /// </summary>
        public RequestData()
        {
            Headers = new Dictionary<string, string>();
            QueryParams = new Dictionary<string, string>();
            RouteParams = new Dictionary<string, object>();
            MultipartData = new Dictionary<string, List<MultipartPart>>();
        }
    }
}
