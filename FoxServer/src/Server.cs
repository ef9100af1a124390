using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace FoxServer
{
	// server: object
	public sealed class Server
	{
		// hotreload: object
		private HotReloadConfig _hotReloadConfig;

		[JsonProperty("hotreload")]
		public HotReloadConfig HotReloadConfig
		{
			get { return this._hotReloadConfig; }
			set { this._hotReloadConfig = value; }
		}

		// active: bool
		[JsonProperty("active")]
		public bool Active { get; set; } // JSONValueType.Bool

		// allowedheaders: string
		[JsonProperty("allowedheaders")]
		public string AllowedHeaders { get; set; } // JSONValueType.String

		// allowedmethods: string
		[JsonProperty("allowedmethods")]
		public string AllowedMethods { get; set; } // JSONValueType.String

		// allowedorigins: string
		[JsonProperty("allowedorigins")]
		public string AllowedOrigins { get; set; } // JSONValueType.String

		// certificatename: string
		[JsonProperty("certificatename")]
		public string CertificateName { get; set; } // JSONValueType.String

		// certificatepassword: string
		[JsonProperty("certificatepassword")]
		public string CertificatePassword { get; set; } // JSONValueType.String

		// dllpath: string
		[JsonProperty("dllpath")]
		public string DllPath { get; set; } // JSONValueType.String

		// host: string
		[JsonProperty("host")]
		public string Host { get; set; } // JSONValueType.String

		// issecure: bool
		[JsonProperty("issecure")]
		public bool IsSecure { get; set; } // JSONValueType.Bool

		// lang: string
		[JsonProperty("lang")]
		public string Lang { get; set; } // JSONValueType.String

		// namespace: string
		[JsonProperty("namespace")]
		public string Namespace { get; set; } // JSONValueType.String

		// port: int
		[JsonProperty("port")]
		public int Port { get; set; } // JSONValueType.Int

		// prefix: string
		[JsonProperty("prefix")]
		public string Prefix { get; set; } // JSONValueType.String

		// publicdir: string
		[JsonProperty("publicdir")]
		public string PublicDir { get; set; } // JSONValueType.String

		// type: string
		[JsonProperty("type")]
		public string Type { get; set; } // JSONValueType.String

		// middleware: object
		[JsonProperty("middleware")]
		public MiddlewareConfig Middleware { get; set; } // JSONValueType.Object

		// server: object
		[JsonProperty("server")]
		public ServerStatusConfig ServerStatus { get; set; } // JSONValueType.Object

		// controllers: array
		[JsonProperty("controllers")]
		public List<Controller> Controllers { get; set; } // JSONArrayType.ObjectArray

		// lifecycle: object
		[JsonProperty("lifecycle")]
		public LifecycleConfig Lifecycle { get; set; } // JSONValueType.Object

		// Assembly object (internal, não é serializado no JSON)
		[JsonIgnore]
		public System.Reflection.Assembly Assembly { get; set; }

		// URL do endereço base (propriedade calculada, não serializada no JSON)
		[JsonIgnore]
		public string Url { get; set; }

		/// <summary>
		/// Set at construction, so it records when this object was created from the config, not
		/// when the listener began accepting requests.
		/// </summary>
		[JsonIgnore]
		public System.DateTime StartTime { get; set; }

		// priority: int
		[JsonProperty("priority")]
		public int Priority { get; set; }

		// description: string
		[JsonProperty("description")]
		public string Description { get; set; }

		// name: string
		[JsonProperty("name")]
		public string Name { get; set; }

		public bool LicenseAllowWhiteLabel { get; set; }

		[JsonIgnore]
		private Dictionary<string, ControllerInstance> _controllerInstances;
		[JsonIgnore]
		private ApplicationLifecycle _lifecycleInstance;
		[JsonIgnore]
		private AppDomain _appDomain;
		private object _assemblyProxy;

		// Propriedades para hot reload
		[JsonIgnore]
		private bool _isReloading;
		[JsonIgnore]
		private string _currentShadowPath;
		[JsonIgnore]
		private object _reloadLock = new object();

		// AppDomain isolation properties
		[JsonIgnore]
		public AppDomain AppDomain
		{
			get { return this._appDomain; }
			set { this._appDomain = value; }
		}

		[JsonProperty]
		public object AssemblyProxy
		{
			get { return this._assemblyProxy; }
			set { this._assemblyProxy = value; }
		}

		/// <summary>
		/// HotReloadConfig and ServerStatus are created here so that SetReloading and
		/// UpdateAssembly can read LogVerbose without a null check; a config entry that sets them
		/// to null would undo this.
		/// </summary>
		public Server() {
			this._controllerInstances = new Dictionary<string, ControllerInstance>();
			this.ServerStatus = new ServerStatusConfig();
			this.StartTime = DateTime.Now;
			this.HotReloadConfig = new HotReloadConfig();
		}

		// Methods to handle lifecycle instance
		public void AddLifecycleInstance(ApplicationLifecycle lifecycleInstance)
		{
			this._lifecycleInstance = lifecycleInstance;
		}

		public ApplicationLifecycle GetLifecycleInstance()
		{
			return this._lifecycleInstance;
		}

		public ApplicationLifecycle GetApplicationLifecycle() {
			return this._lifecycleInstance;
		}
		public void SetApplicationLifecycle(ApplicationLifecycle lifecycleInstance) {
			this._lifecycleInstance = lifecycleInstance;
		}

		public void AddControllerInstance(string className, ControllerInstance controllerInstance)
		{
			// Indexer assignment, so registering the same class name twice replaces the earlier
			// instance instead of throwing.
			this._controllerInstances[className] = controllerInstance;
		}

		/// <summary>
		/// Notifies every registered controller first, then the lifecycle instance, which may be
		/// null when no lifecycle is configured.
		/// </summary>
		public void SetServerStopping() {
			foreach (KeyValuePair<string, ControllerInstance> pair in this._controllerInstances) {
				pair.Value.SetServerStopping();
			} 

			if(this._lifecycleInstance != null) {
				this._lifecycleInstance.SetServerStopping();
			}
		}

		public void SetControllerInstanceCorrelationId(string className, string correlationId)
		{
			// An unknown class name is ignored, so a missing controller never fails the request
			// that sets the id.
			if (!this._controllerInstances.ContainsKey(className))
			{
				return;
			}

			ControllerInstance controller = this._controllerInstances[className];
			controller.SetCorrelationId(correlationId);
		}

		public object GetControllerInstance(string className)
		{
			// Returns null for an unknown class name; callers must treat null as "no controller".
			if (!this._controllerInstances.ContainsKey(className))
			{
				return null;
			}

			return this._controllerInstances[className].Instance;
		}

		public Dictionary<string, ControllerInstance> GetControllerInstances()
		{
			// Returns the live dictionary, not a copy, so callers that change it change this
			// server's registry.
			return this._controllerInstances;
		}

		public void ClearControllerInstances()
		{
			this._controllerInstances.Clear();
		}

		/// <summary>
		/// Define status de reload do servidor
		/// </summary>
		public void SetReloading(bool isReloading)
		{
			// The lock pairs with IsReloading so readers on other threads see the latest flag.
			lock (this._reloadLock)
			{
				this._isReloading = isReloading;

				// Log da mudança de status se verbose estiver ativo
				if (this.HotReloadConfig.LogVerbose)
				{
					Logger.LogInfo($"Server '{this.Name}' reload status: {isReloading}");
				}
			}
		}

		/// <summary>
		/// Verifica se o servidor está em processo de reload
		/// </summary>
		public bool IsReloading()
		{
			lock (this._reloadLock)
			{
				return this._isReloading;
			}
		}

		/// <summary>
		/// Atualiza o assembly do servidor após recompilação
		/// </summary>
		public void UpdateAssembly(System.Reflection.Assembly newAssembly, string shadowPath)
		{
			// Assembly and shadow path are swapped together under the reload lock, so a reader
			// holding the lock never sees one updated without the other.
			lock (this._reloadLock)
			{
				this.Assembly = newAssembly;
				this._currentShadowPath = shadowPath;

				if (this.HotReloadConfig.LogVerbose)
				{
					Logger.LogInfo($"Assembly updated for server '{this.Name}': {shadowPath}");
				}
			}
		}

		/// <summary>
		/// Retorna o caminho atual da DLL em shadow copy
		/// </summary>
		[JsonIgnore]
		public string CurrentShadowPath
		{
			get { return this._currentShadowPath; }
		}

		/// <summary>
		/// Unload AppDomain
		/// </summary>
		public void UnloadAppDomain()
		{
			if (this._appDomain != null)
			{
				try
				{
					// Proxy and domain references are cleared only after Unload succeeds; on
					// failure they stay set and the error is only logged, so a later call retries
					// the same domain.
					AppDomain.Unload(this._appDomain);
					this._appDomain = null;
					this._assemblyProxy = null;
					Logger.LogInfo($"AppDomain unloaded for server: {this.Name}");
				}
				catch (Exception ex)
				{
					Logger.LogError($"Error unloading AppDomain for server {this.Name}: {ex.Message}");
				}
			}
		}
	}
}
