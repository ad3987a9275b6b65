/*
 * Maps fixed material-number keys to product records, each of which can find its data directories
 * in the local machine registry. A static table builds every Product once, with one or two getter
 * delegates. GetProduct, GetSupportName and the two fixed properties look entries up in that
 * table. Enumerating Applications runs the getters; each one reads one registry string, keeps it
 * only if it names an existing directory, and wraps it with a fixed Id. Results are cached per
 * product, except for products whose name starts with one of the two prefixes tested in the
 * constructor, which are read again on every enumeration.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Security.Permissions;

namespace Lannetra.Components.ElsterUtilities
{
	public class Product
	{
		#region Nested Classes

		/// <summary>
		/// Result of one getter: a fixed short Id for the kind of installation, and the data
		/// directory found for it or an empty string.
		/// </summary>
		public class Application
		{
			public string Id;
			public string DataPath;
		}

		#endregion

		#region Staitc Fields

		/// <summary>
		/// Shared signature of the static GetApplication methods, so each table entry can hold a
		/// list of them to run later.
		/// </summary>
		private delegate Application ApplicationGetter();

		/// <summary>
		/// Each key repeats the first constructor argument of its entry. The table is built once at
		/// type initialization, so its Product instances and their cached Applications are shared
		/// by all callers. Entries built with two getters yield two Applications, and two keys
		/// share one support name.
		/// </summary>
		private static readonly Dictionary<string, Product> Products = new Dictionary<string, Product>
			{
				{ "09002", new Product("09002", "Tallatix lohn+gehalt", "lohn-und-gehalt", GetApplicationLogeStd) },
				{ "08857", new Product("08857", "Tallatix lohn+gehalt plus", "lohn-und-gehalt-plus", GetApplicationLogeStd) },
				{ "09172", new Product("09172", "Tallatix lohn+gehalt pro", "lohn-und-gehalt-pro", GetApplicationProLine) },
				{ "02024", new Product("02024", "Tallatix lohn+gehalt premium", "lohn-und-gehalt-premium", GetApplicationProLine) },
				{ "08848", new Product("08848", "Tallatix buchhalter", "buchhalter", GetApplicationBuchhalterStd) },
				{ "08856", new Product("08856", "Tallatix buchhalter plus", "buchhalter-plus", GetApplicationBuchhalterStd) },
				{ "09170", new Product("09170", "Tallatix buchhalter pro", "buchhalter-pro", GetApplicationProLine) },
				{ "02034", new Product("02034", "Tallatix buchhalter premium", "buchhalter-premium", GetApplicationProLine) },
				{ "06825", new Product("06825", "QuickBooks plus", "quickbooks-plus", GetApplicationBueroEasy) },
				{ "00897", new Product("00897", "büro easy", "buero-easy", GetApplicationBueroEasy) },
				{ "00978", new Product("00978", "büro easy start", "buero-easy-start", GetApplicationBueroEasy) },
				{ "08886", new Product("08886", "büro easy plus", "buero-easy-plus", GetApplicationBueroEasy) },
				{ "06830", new Product("06830", "Finanzmanager", "finanzmanager", GetApplicationFinanzmanager) },
				{ "06835", new Product("06835", "Finanzmanager Deluxe", "finanzmanager-deluxe", GetApplicationFinanzmanager) },
				{ "09017", new Product("09017", "Tallatix financial office", "financial-office", GetApplicationLogeStd, GetApplicationBuchhalterStd) },
				{ "08858", new Product("08858", "Tallatix financial office plus", "financial-office-plus", GetApplicationLogeStd, GetApplicationBuchhalterStd) },
				{ "06848", new Product("06848", "Tallatix financial office plus handwerk", "financial-office-plus-handwerk", GetApplicationProLine) },
				{ "09018", new Product("09018", "Tallatix financial office pro", "financial-office-pro", GetApplicationProLine) },
				{ "02019", new Product("02019", "Tallatix financial office premium", "financial-office-premium", GetApplicationProLine) },
				{ "02017", new Product("02017", "Tallatix financial office premium handwerk", "financial-office-premium-handwerk", GetApplicationProLine) },
				{ "02038", new Product("02038", "Tallatix financial office premium handel", "financial-office-premium-handel", GetApplicationProLine) },
				{ "08839", new Product("08839", "Tallatix business plus", "business-plus", GetApplicationProLine) },
				{ "06839", new Product("06839", "Tallatix business pro", "business-pro", GetApplicationProLine) },
				{ "09190", new Product("09190", "Tallatix neue steuerkanzlei", "neue-steuerkanzlei", GetApplicationProLine) },
				{ "09038", new Product("09038", "Tallatix büroservice komplett", "bueroservice-komplett", GetApplicationProLine) },
				{ "09197", new Product("09197", "Tallatix büroservice komplett", "bueroservice-komplett", GetApplicationProLine) },
				{ "06849", new Product("06849", "Tallatix handwerk plus", "handwerk-plus", GetApplicationProLine) },
				{ "02022", new Product("02022", "Tallatix handwerk premium", "handwerk-premium", GetApplicationProLine) },
			};

		#endregion

		/// <summary>
		/// Filled on the first enumeration of this product's Applications.
		/// </summary>
		private IList<Application> _applications;

		/// <summary>
		/// Run in array order, so Applications yields results in the order the getters are listed
		/// in the table.
		/// </summary>
		private readonly ApplicationGetter[] _applicationGetters;
		/// <summary>
		/// Fixed at construction from the Name prefix; it selects the uncached or the cached branch
		/// of Applications.
		/// </summary>
		private readonly bool _isFinanzmanager;

		private Product(string materialNumber, string name, string supportName, params ApplicationGetter[] applicationGetters)
		{
			MaterialNumber = materialNumber;
			Name = name;
			SupportName = supportName;
			_applicationGetters = applicationGetters;
			_isFinanzmanager = Name.StartsWith("Quicken") || Name.StartsWith("Finanzmanager");
		}

		public string MaterialNumber { get; private set; }

		public string Name { get; private set; }

		public string SupportName { get; private set; }

		/// <summary>
		/// Because this is an iterator, no getter runs until the sequence is enumerated. In the
		/// cached branch the whole list is filled before the first item is yielded, so stopping
		/// early still leaves a complete cache. After that, registry changes are not seen by that
		/// product.
		/// </summary>
		public IEnumerable<Application> Applications
		{
			get
			{
				if (_isFinanzmanager)
				{
					// Bei den Finanzmanagern und Quicken können es mehrere Installationen geben (per Version),
					// daher wird nicht gecached
					foreach (ApplicationGetter applicationGetter in _applicationGetters)
					{
						yield return applicationGetter();
					}
				}
				else
				{
					if (_applications == null)
					{
						_applications = new List<Application>();
						foreach (ApplicationGetter applicationGetter in _applicationGetters)
						{
							_applications.Add(applicationGetter());
						}
					}
					foreach (Application application in _applications)
					{
						yield return application;
					}
				}
			}
		}

		public static Product LogePro
		{
			get { return Products["09172"]; }
		}

		public static Product BuchhalterPro
		{
			get { return Products["09170"]; }
		}

		/// <summary>
		/// Check whether a product takes into account several possible application paths.
		/// </summary>
		/// <param name="materialNumber">Identification number of this product.</param>
		public static bool HasSeveralApplicationPaths(string materialNumber)
		{
			// Matches exactly the two table entries built with two getters. A null argument
			// throws, because Equals is called on it.
			return materialNumber.Equals("09017") || materialNumber.Equals("08858");
		}

		public static string GetSupportName(string materialNumber)
		{
			// An unknown number gives an empty string instead of throwing. A null number throws
			// from the dictionary lookup.
			return !Products.ContainsKey(materialNumber) ? string.Empty : Products[materialNumber].SupportName;
		}

		public static Product GetProduct(string materialNumber)
		{
			// Returns null for unknown numbers, so callers must check the result before reading
			// Applications.
			return !Products.ContainsKey(materialNumber) ? null : Products[materialNumber];
		}

		public static IEnumerable<string> GetMaterialNumbers()
		{
			// A live view of the table's keys, in no guaranteed order.
			return Products.Keys;
		}

		/// <summary>
		/// All four directory getters follow this pattern. GetRegString returns an empty string
		/// rather than null when the key or value is missing, and Directory.Exists is false for an
		/// empty string. So DataPath is either an existing directory or empty.
		/// </summary>
		public static Application GetApplicationProLine()
		{
			string dataPath = RegUtil.GetRegString(@"HKEY_LOCAL_MACHINE\SOFTWARE\Tallatix\Tallatix professional\Verzeichnisse\Daten");
			if (!Directory.Exists(dataPath)) dataPath = string.Empty;
			return new Application { Id = "pro", DataPath = dataPath };
		}

		public static Application GetApplicationLogeStd()
		{
			string dataPath = RegUtil.GetRegString(@"HKEY_LOCAL_MACHINE\SOFTWARE\Tallatix\lohn + gehalt\Verzeichnisse\Daten");
			if (!Directory.Exists(dataPath)) dataPath = string.Empty;
			return new Application { Id = "loge std", DataPath = dataPath };
		}

		public static Application GetApplicationBuchhalterStd()
		{
			string dataPath = RegUtil.GetRegString(@"HKEY_LOCAL_MACHINE\SOFTWARE\Tallatix\buchhalter\Verzeichnisse\Daten");
			if (!Directory.Exists(dataPath)) dataPath = string.Empty;
			return new Application { Id = "bh std", DataPath = dataPath };
		}

		public static Application GetApplicationBueroEasy()
		{
			string dataPath = RegUtil.GetRegString(@"HKEY_LOCAL_MACHINE\SOFTWARE\Tallatix\QuickBooks\Verzeichnisse\Daten");
			if (!Directory.Exists(dataPath)) dataPath = string.Empty;
			return new Application { Id = "buero easy", DataPath = dataPath };
		}

		/// <summary>
		/// LinkDemand requires full trust from the immediate caller under code access security.
		/// </summary>
		[PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
		public static Application GetApplicationFinanzmanager()
		{
			// Takes the major file version of the running process's main executable, not of the
			// product, and offsets it by the constant to build the versioned key name.
			int version = Process.GetCurrentProcess().MainModule.FileVersionInfo.FileMajorPart;
			int year = 1993 + version;
			string dataPath = RegUtil.GetRegString(string.Format(CultureInfo.CurrentCulture, @"HKEY_LOCAL_MACHINE\SOFTWARE\Tallatix\Finanzmanager {0}\Verzeichnisse\Daten", year));
			// Falls back to the second key name with the same year, and only after that to an
			// empty DataPath.
			if (!Directory.Exists(dataPath))
			{
				dataPath = RegUtil.GetRegString(string.Format(CultureInfo.CurrentCulture, @"HKEY_LOCAL_MACHINE\SOFTWARE\Tallatix\Quicken {0}\Verzeichnisse\Daten", year));
				if (!Directory.Exists(dataPath)) dataPath = string.Empty;
			}
			return new Application { Id = "qw", DataPath = dataPath };
		}
	}
}
