/*
 * Holds one parsed HTTP request as public fields; the constructor starts every dictionary empty
 * and IsJSON false, so callers can add entries without null checks.
 */
using System;
using System.Collections.Generic;

namespace FoxServer
{
	public class HttpRequest
	{
		public string HttpMethod;
		public Uri Url;
		public Dictionary<string, string> Headers;
		public Dictionary<string, string> QueryParameters;
		public Dictionary<string, string> MultiPart;
		public string Body;
		public bool IsJSON;

		public HttpRequest()
		{
			this.Headers = new Dictionary<string, string>();
			this.QueryParameters = new Dictionary<string, string>();
			this.MultiPart = new Dictionary<string, string>();
			this.IsJSON = false;
		}
	}
}
