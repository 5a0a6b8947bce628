/*
 * Reads server settings from appSettings into a single shared instance that is created on first
 * access to Instance. The constructor fills every property at once: port, bind address, domain,
 * scheme, DoseSpot credentials, default language, supported cultures and enabled modules.
 * FullyQualifiedDomain then combines scheme, domain and port into a base URL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Configuration;
using System.Globalization;
using log4net;

namespace RalreRa.Server.Managers
{
	public class ConfigManager
	{
		static ILog Log = LogManager.GetLogger(typeof(ConfigManager));
		static ConfigManager _ConfigManager;

		string _DefaultLanguage;

		public string DefaultLanguage
		{
			get { return _DefaultLanguage; }
			set { _DefaultLanguage = value; }
		}

		List<CultureInfo> _SupportedCultures;

		public ConfigManager()
		{
			int intValue;

			// Port
			// A missing or non-numeric port falls back to 80.
			if (!int.TryParse(ConfigurationManager.AppSettings["port"], out intValue))
				intValue = 80;
			Port = intValue;

			// BindTo
			BindTo = ConfigurationManager.AppSettings["bindTo"];

			// Domain
			Domain = ConfigurationManager.AppSettings["domain"];

			// Scheme
			Scheme = ConfigurationManager.AppSettings["scheme"];

			// Dose Spot
			DoseSpotServer = ConfigurationManager.AppSettings["dosespot.server"];
			DoseSpotKey = ConfigurationManager.AppSettings["dosespot.key"];

			// Unlike the port, a missing or invalid clinic id is not defaulted: TryParse sets
			// intValue to 0 on failure.
			int.TryParse(ConfigurationManager.AppSettings["dosespot.clinicid"], out intValue);
			DoseSpotClinicID = intValue;

			// The same rule applies here: a failed parse leaves the user id at 0.
			int.TryParse(ConfigurationManager.AppSettings["dosespot.userid"], out intValue);
			DoseSpotUserID = intValue;

			// Language
			DefaultLanguage = ConfigurationManager.AppSettings["defaultLang"];
			// A missing or empty defaultLang setting falls back to en-US.
			if (string.IsNullOrEmpty(DefaultLanguage))
			{
				DefaultLanguage = "en-US";
			}
			// Supported languages
			SupportedCultures = new List<CultureInfo>
			{	CultureInfo.GetCultureInfo("en-US"),
				CultureInfo.GetCultureInfo("pt-BR")
			};


			// Fixed list of known module names; the configured modules are checked against it.
			Modules =  new List<string>
			{
				"collage",
				"evisit",
				"mymedweb",
				"internalchat"
			};
			// Entries are lowercased and trimmed, so "Collage, EVisit" yields "collage" and
			// "evisit".
			string[] availableModules = ConfigurationManager.AppSettings["modules"].Split(',')
														.Select(m => m.ToLowerInvariant().Trim()).ToArray();
			// Only known names survive, in the order of Modules: "evisit,foo,collage" gives
			// ["collage", "evisit"].
			AvailableModules = Modules.Where(s => availableModules.Contains(s)).ToList();
		}

		public List<CultureInfo> SupportedCultures
		{
			get { return _SupportedCultures; }
			set { _SupportedCultures = value; }
		}

		List<string> _Modules;

		public List<string> Modules
		{
			get { return _Modules; }
			set { _Modules = value; }
		}

		List<string> _AvailableModules;

		public List<string> AvailableModules
		{
			get { return _AvailableModules; }
			set { _AvailableModules = value; }
		}


		public static ConfigManager Instance
		{
			// The instance is created on the first read, so the configuration is read once and
			// then reused.
			get { if (_ConfigManager == null)
				{
					_ConfigManager = new ConfigManager();
				}
				return _ConfigManager; }
		}

		string _Domain;

		public string Domain
		{

			get { return _Domain; }
			set { _Domain = value; }
		}

		string _BindTo;

		public string BindTo
		{
			get { return _BindTo;}
			set { _BindTo = value; }
		}

		int _Port;

		public int Port
		{
			get { return _Port; }
			set { _Port = value; }
		}

		string _Scheme;

		public string Scheme
		{
			get { return _Scheme; }
			set { _Scheme = value; }
		}


		string _DoseSpotServer;

		public string DoseSpotServer
		{
			get { return _DoseSpotServer; }
			set { _DoseSpotServer = value; }
		}

		string _DoseSpotKey;

		public string DoseSpotKey
		{
			get { return _DoseSpotKey; }
			set { _DoseSpotKey = value; }
		}

		int _DoseSpotUserID;

		public int DoseSpotUserID
		{
			get { return _DoseSpotUserID; }
			set { _DoseSpotUserID = value; }
		}

		int _DoseSpotClinicID;

		public int DoseSpotClinicID
		{
			get { return _DoseSpotClinicID; }
			set { _DoseSpotClinicID = value; }
		}
		public string FullyQualifiedDomain
		{
			get
			{
				bool isExtended = ((Port != 80 || Scheme != "http") && (Port != 443 || Scheme != "https"));
				return Scheme + "://" + Domain + (isExtended ? ":" + Port.ToString() : "");
			}
		}
	}
}
