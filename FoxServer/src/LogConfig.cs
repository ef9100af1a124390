using System;

namespace FoxServer
{
	/// <summary>
	/// Logging settings from the config: on/off switch, file name prefix and target folder.
	/// </summary>
	public class LogConfig
	{
		// enabled: bool
		[Newtonsoft.Json.JsonProperty("enabled")]
		public bool Enabled { get; set; } // JSONValueType.Bool

		// fileprefix: string
		[Newtonsoft.Json.JsonProperty("fileprefix")]
		public string FilePrefix { get; set; } // JSONValueType.String

		// path: string
		[Newtonsoft.Json.JsonProperty("path")]
		public string Path { get; set; } // JSONValueType.String

	}
}
