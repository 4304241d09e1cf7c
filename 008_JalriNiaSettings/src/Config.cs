/*
 * Holds one shared configuration object that hands out a global section and per-tenant local
 * sections. Each section is loaded on first request and then cached. ConfigPath must be set before
 * Global or Local is called. Changing ConfigPath reloads the global section and empties the tenant
 * cache. Loading and cache updates run under a single per-instance lock.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Configuration.Install;
using System.Reflection;
using System.ServiceProcess;
using System.Windows;
using log4net;
using JalriNia.Utility;
using System.Xml.Serialization;

namespace JalriNia.Settings
{
	public class Config
	{
		[XmlIgnore]
		private static ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Eagerly created shared instance returned by Instance; the public constructor still
		/// allows separate instances, each with its own caches.
		/// </summary>
		[XmlIgnore]
		private static readonly Config _instance = new Config();

		[XmlIgnore]
		private object _mutex = new object();
		[XmlIgnore]
		private GlobalConfigSection _Global;
		[XmlIgnore]
		private Dictionary<string, LocalConfigSection> _Locals;
		[XmlIgnore]
		private string _ConfigPath;

		public Config()
		{ }

		[XmlIgnore]
		public static Config Instance
		{
			get
			{
				return _instance;
			}
		}

		public string ConfigPath
		{
			get
			{
				return _ConfigPath;
			}
			set
			{
				lock (_mutex)
				{
					// Assigning the same path again does nothing, so cached sections survive.
					if (_ConfigPath != value)
					{
						_ConfigPath = value;
						// reinitialize config
						_Global = GlobalConfigSection.Load();
						if (_Locals != null) _Locals.Clear();
					}
				}
			}
		}

		public GlobalConfigSection Global()
		{
			lock (_mutex)
			{
				if (String.IsNullOrEmpty(_ConfigPath))
				{
					throw new System.InvalidOperationException("The ConfigPath has not been set. Configuration could not be found");
				}

				if (_Global == null)
				{
					_Global = GlobalConfigSection.Load();
				}
			}
			return _Global;
		}

		public LocalConfigSection Local(string tenantCd)
		{
			lock (_mutex)
			{
				if (String.IsNullOrEmpty(_ConfigPath))
				{
					throw new System.InvalidOperationException("The ConfigPath has not been set. Configuration could not be found");
				}

				if (String.IsNullOrEmpty(tenantCd))
				{
					throw new System.InvalidOperationException("The Tenant has not been set. Configuration could not be loaded");
				}

				if (_Locals == null)
				{
					_Locals = new Dictionary<string, LocalConfigSection>();
				}

				// Each tenant code is loaded once and then reused; keys use the default
				// case-sensitive comparer, so "acme" and "ACME" are loaded and cached separately.
				if (!_Locals.ContainsKey(tenantCd))
				{
					LocalConfigSection conf = LocalConfigSection.Load(tenantCd);
					_Locals.Add(tenantCd, conf);
				}
				return _Locals[tenantCd];
			}
		}
	}
}
