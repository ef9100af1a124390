using System.Collections.Generic;
using Newtonsoft.Json;


namespace FoxServer
{
    /// <summary>
    /// Describes the structure of the config.json file.
    /// </summary>

	// root object
	public sealed class Config
	{
		// servers: array
		[JsonProperty("servers")]
		public List<Server> Servers { get; set; } // JSONArrayType.ObjectArray

	}
}
