using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using VALVAVEL.Core.Diagnostics.LoggingV4;
using Lannetra.Components.Elster.TransmissionInterfaces;
using ApplicationId = Lannetra.Components.Elster.TransmissionInterfaces.ApplicationId;

namespace Lannetra.Components.ElsterUtilities
{
	/// <summary>
	/// Represents the statistics saved in the windows registration database.
	/// </summary>
	public class Statistics
	{
		#region fields
		private static readonly Logger Log = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Caps both the stored loading-time lists and each list's slot count in the report, so the
		/// report always holds exactly five fields per list.
		/// </summary>
		private const int MaxCollectionCount = 5;

		/// <summary>
		/// Every property reads and writes through this group, so a value reaches the registry only
		/// when SaveValues runs.
		/// </summary>
		private readonly RegistryGroup _registryGroup;

		private static string _registryPath;

		#endregion fields

		public static StatisticsVersion LatestVersion { get { return StatisticsVersion.V02; } }

		/// <summary>
		/// Creates an <see cref="Statistics"/> instance with the version set to <see cref="LatestVersion"/> and with all
		/// its other properties carrying their default value.
		/// </summary>
		public static Statistics EmptyStatistics()
		{
			// The registry group loads its defaults without reading the registry, so nothing
			// stored is returned here.
			var statistics = InitEmptyStatistics();

			// Statistics created by this ctor always get the latest version.
			// The statistics dll could be removed and then installed again e.g. during update (in case UpdateSetup is used).
			// In this case, a new empty statistics object should get the appropriate version. 
			statistics.Version = LatestVersion;

			return statistics;
		}

		/// <summary>
		/// Creates an <see cref="Statistics"/> instance with all its properties carrying their default value.
		/// </summary>
		/// <remarks>
		/// The version is not set.
		/// </remarks>
		public static Statistics EmptyDefaultStatistics()
		{
			return InitEmptyStatistics();
		}

		/// <summary>
		///     Loads an existing statistics
		/// </summary>
		/// <returns>Returns the loaded statistics</returns>
		public static Statistics Load()
		{
			Log.Debug("Load");

			var statistics = new Statistics();

			// Reads the stored values over the registered defaults before the version check, which
			// needs the stored version.
			statistics._registryGroup.LoadValues();

			// in case a new version was introduced, delete the current statistics
			if (statistics.Version != LatestVersion)
			{
				// A stored version other than the latest clears the stored statistics and starts
				// again from defaults.
				statistics.CompleteReset();
			}

			return statistics;
		}

		/// <summary>
		///     Saves the statistics values in the windows registration database.
		/// </summary>
		/// <remarks>
		///     Nothing is saved if the statistics already belong to another app id.
		/// </remarks>
		public void Save(ApplicationId appId)
		{
			Log.Debug("Save" + (AppId == null ? string.Empty : string.Format(CultureInfo.InvariantCulture, " (app id is matching? {0})", AppId == appId ? "True" : "False")));

			// The first save binds the statistics to the caller's app id; from then on only that
			// app id can write.
			if (AppId == null)
			{
				// Set the app id if it has not yet been set.
				AppId = appId;
			}
			else if (AppId != appId)
			{
				// Do not save, if the app id is not matching.
				return;
			}

			// Only reached when the app id is unset or matches, so another application's
			// statistics are never overwritten.
			_registryGroup.SaveValues();
		}

		/// <summary>
		///     Resets the statistics and sets the LastSending to today
		/// </summary>
		public void Reset()
		{
			ResetWithLastSending(DateTime.Today);
		}

		public string StatisticsOutput
		{
			get
			{
				var ret = GetOutputForLatestVersion();
				Log.Debug(CultureInfo.InvariantCulture, $"Output \"{ret}\"");
				return ret;
			}
		}

		#region Properties

		/// <summary>
		///     Indicates if the sending is necessary
		/// </summary>
		public bool SendingNecessary
		{
			get
			{
				// Proactively send initial statistics after counting statistics information or if there is no history (LastSending is null)
				if (LastSending == null)
				{
					Log.Debug(CultureInfo.InvariantCulture,
						$"Send initial statistics? {CountingEvaluationDone.ToString()}");
					// With no earlier sending, the first report goes out only once both tax entity
					// counts have been evaluated.
					return CountingEvaluationDone;
				}

				// Next sending will be triggered after the first day in a new month
				var lastSendingMonthPlusOne = LastSending.Value.AddMonths(1);
				// Day one of the month after the last sending, e.g. last sending 2024-01-31 gives
				// 2024-02-01, and 2024-12-05 gives 2025-01-01.
				var sendingMonthFirstDay = new DateTime(lastSendingMonthPlusOne.Year, lastSendingMonthPlusOne.Month, 1);
				var sending = DateTime.Today >= sendingMonthFirstDay;
				Log.Debug(CultureInfo.InvariantCulture, $"Send? {sending.ToString()}");
				return sending;
			}
		}

		public bool CountingEvaluationDone
		{
			// -1 is the registered default for both counts, so it marks a count that has not been
			// evaluated yet.
			get { return TotalTaxEntityCount != -1 && TaxEntityCountOneYearAgo != -1; }
		}

		/// <summary>
		///     Indicates whether the statistics belong to the given app id or are not yet bound to any app id.
		/// </summary>
		public bool HasMatchingAppId(ApplicationId appId)
		{
			// Statistics not yet bound to any app id count as matching every caller.
			if (AppId == null)
			{
				return true;
			}

			return AppId == appId;
		}

		public int TotalTaxEntityCount
		{
			get { return _registryGroup.GetValue<int>("TotalTaxEntityCount"); }
			set { _registryGroup.SetValue("TotalTaxEntityCount", value); }
		}

		public int TaxEntityCountOneYearAgo
		{
			get { return _registryGroup.GetValue<int>("TaxEntityCountOneYearAgo"); }
			set { _registryGroup.SetValue("TaxEntityCountOneYearAgo", value); }
		}

		public Collection<long> LoadingTimeInitElsterDb
		{
			get { return _registryGroup.GetValue<Collection<long>>("LoadingTimeInitElsterDb"); }
			private set { _registryGroup.SetValue("LoadingTimeInitElsterDb", value); }
		}

		public Collection<long> LoadingTimeSdbContentForOutbox
		{
			get { return _registryGroup.GetValue<Collection<long>>("LoadingTimeSdbContentForOutbox"); }
			private set { _registryGroup.SetValue("LoadingTimeSdbContentForOutbox", value); }
		}

		public Collection<long> LoadingTimeSdbContentForHistory
		{
			get { return _registryGroup.GetValue<Collection<long>>("LoadingTimeSdbContentForHistory"); }
			private set { _registryGroup.SetValue("LoadingTimeSdbContentForHistory", value); }
		}

		public Collection<long> LoadingTimeUiForOutbox
		{
			get { return _registryGroup.GetValue<Collection<long>>("LoadingTimeUiForOutbox"); }
			private set { _registryGroup.SetValue("LoadingTimeUiForOutbox", value); }
		}

		public Collection<long> LoadingTimeUiForHistory
		{
			get { return _registryGroup.GetValue<Collection<long>>("LoadingTimeUiForHistory"); }
			private set { _registryGroup.SetValue("LoadingTimeUiForHistory", value); }
		}

		/// <summary>
		///     Gets or sets the latest sending
		/// </summary>
		public DateTime? LastSending
		{
			get { return _registryGroup.GetValue<DateTime?>("LastSending"); }
			/* The public setter is not needed (and would be confusing for maintainers), due to the
			 * fact that no one gets the member to set it, while the client is using it (who is not able to know whether 
			 * its updates are superseded by statistics or vice versa).
			*/
			internal set { _registryGroup.SetValue("LastSending", value); }
		}

		public ApplicationId? AppId
		{
			get { return _registryGroup.GetValue<ApplicationId?>("AppId"); }
			private set { _registryGroup.SetValue("AppId", value); }
		}

		public StatisticsVersion Version
		{
			get { return _registryGroup.GetValue<StatisticsVersion>("Version"); }
			private set { _registryGroup.SetValue("Version", value); }
		}

		internal static string RegistryPath
		{
			// Defaults to the per-user key; the internal setter lets another path be set, and it
			// is read when an instance is constructed.
			get { return _registryPath ?? (_registryPath = @"HKEY_CURRENT_USER\Software\Tallatix\Elektronische Steueranmeldung\Stats"); }
			set { _registryPath = value; }
		}

		#endregion Properties

		private static Statistics InitEmptyStatistics()
		{
			Log.Debug("Create empty stats");
			var statistics = new Statistics();

			// Puts every registered item back to its default so the new instance does not depend
			// on stored values.
			statistics._registryGroup.LoadDefaultValues();

			return statistics;
		}

		private Statistics()
		{
			_registryGroup =new RegistryGroup(RegistryPath);

			// The key names given here must match the names used by the property getters and
			// setters.
			_registryGroup.RegisterItem("TotalTaxEntityCount", -1);
			_registryGroup.RegisterItem("TaxEntityCountOneYearAgo", -1);
			_registryGroup.RegisterCollectionItem<long>("LoadingTimeInitElsterDb", new LongCollectionConverter());
			_registryGroup.RegisterCollectionItem<long>("LoadingTimeSdbContentForOutbox", new LongCollectionConverter());
			_registryGroup.RegisterCollectionItem<long>("LoadingTimeSdbContentForHistory", new LongCollectionConverter());
			_registryGroup.RegisterCollectionItem<long>("LoadingTimeUiForOutbox", new LongCollectionConverter());
			_registryGroup.RegisterCollectionItem<long>("LoadingTimeUiForHistory", new LongCollectionConverter());
			// Null marks statistics that have never been sent; SendingNecessary depends on this.
			_registryGroup.RegisterItem("LastSending", (DateTime?)null, new DateTimeConverter());
			_registryGroup.RegisterItem("AppId", (ApplicationId?)null, new ApplicationIdConverter());
			// Load compares this against LatestVersion, so Default is never the latest and a
			// missing stored version forces a reset.
			_registryGroup.RegisterItem("Version", StatisticsVersion.Default);
		}

		/// <summary>
		///     Resets the statistics and sets a given date as the LastSending.
		/// </summary>
		private void ResetWithLastSending(DateTime? lastSending)
		{
			Log.Debug(CultureInfo.InvariantCulture, $"Reset (last sending: {(lastSending == null ? "null" : lastSending.ToString())})");
			// The defaults bring the counts back to -1 and the timing lists back to empty.
			_registryGroup.LoadDefaultValues();
			Version = LatestVersion;
			LastSending = lastSending;
			// Reset saves at once without the app id check in Save.
			_registryGroup.SaveValues();
		}

		private void CompleteReset()
		{
			Log.Debug("Complete reset");
			// Deletes the stored subkeys; the defaults below are not written back until Save is
			// called.
			RegUtil.DeleteRegPathSubFolders(RegistryPath);
			_registryGroup.LoadDefaultValues();
			Version = LatestVersion;
		}

		private static string ConcatCollection(System.Collections.Generic.ICollection<long> collection)
		{
			if (collection.Count == 0)
			{
				// Four separators give five empty fields, the same width as a full list.
				return "||||";
			}

			var statementNumbers = string.Join("|", collection.Take(MaxCollectionCount).Select(m => Convert.ToString(m, CultureInfo.InvariantCulture)));

			if (collection.Count < MaxCollectionCount)
			{
				// Pads up to five fields, e.g. [12, 7] gives "12|7|||".
				statementNumbers += new string('|', MaxCollectionCount - collection.Count);
			}

			return statementNumbers;
		}

		/// <remarks>
		/// Sequence of Items has to be same as given in Miccs
		/// </remarks>
		private string GetOutputForLatestVersion()
		{
			// Field order sets the report layout: app id, version, two counts, then five fields
			// for each of the five timing lists.
			var output = string.Join("|",
				AppId != null ? AppId.Value.GetBridgeIdentifier() : string.Empty,
				(int) Version,	// Neccessary for easy version comparison on Miccs side
				TotalTaxEntityCount >= 0 ? Convert.ToString(TotalTaxEntityCount, CultureInfo.InvariantCulture) : string.Empty,
				TaxEntityCountOneYearAgo >= 0 ? Convert.ToString(TaxEntityCountOneYearAgo, CultureInfo.InvariantCulture) : string.Empty,
				ConcatCollection(LoadingTimeInitElsterDb),
				ConcatCollection(LoadingTimeSdbContentForOutbox),
				ConcatCollection(LoadingTimeUiForOutbox),
				ConcatCollection(LoadingTimeSdbContentForHistory),
				ConcatCollection(LoadingTimeUiForHistory));
			return output;
		}

		#region Nested Classes

		/// <summary>
		/// TypeConverter class to convert a <see cref="ApplicationId"/>.
		/// </summary>
		internal class ApplicationIdConverter : TypeConverter
		{
			public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
			{
				if (destinationType == typeof(string))
				{
					var appId = value as ApplicationId?;
					// For a non-null ApplicationId the boxed value unwraps; anything else goes to
					// the base converter.
					if (appId != null)
					{
						return appId.Value.GetBridgeIdentifier();
					}
				}
				return base.ConvertTo(context, culture, value, destinationType);
			}

			public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
			{
				var stringValue = value as string;
				if (stringValue != null)
				{
					// Matches by bridge identifier rather than enum name, since that identifier is
					// what ConvertTo writes.
					foreach (var appId in Enum.GetValues(typeof (ApplicationId)).Cast<ApplicationId>())
					{
						if (appId.GetBridgeIdentifier() == stringValue)
						{
							return appId;
						}
					}
				}
				
				// An unknown identifier goes to the base converter, which throws instead of
				// returning null.
				return base.ConvertFrom(context, culture, value);
			}
		}
		/// <summary>
		/// TypeConverter class to convert a <see cref="Collection{T}"/> of <see cref="long"/> values.
		/// </summary>
		internal class LongCollectionConverter : TypeConverter
		{
			private const char ListSeparator = ';';

			public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
			{
				if (destinationType == typeof(string))
				{
					var list = value as System.Collections.ObjectModel.Collection<Int64>;
					if (list != null)
					{
						if (list.Any())
						{
							// Only the first five values are stored, joined with ';' and formatted
							// with the given culture.
							return string.Join(ListSeparator.ToString(), list.Take(MaxCollectionCount).Select(i=> Convert.ToString(i, culture)));
						}
						else
						{
							return string.Empty;
						}
					}
				}

				return base.ConvertTo(context, culture, value, destinationType);	
			}

			public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
			{
				var stringValue = value as string;
				if (stringValue != null)
				{
					// Empty entries are skipped, so an empty stored string gives an empty list; a
					// non-numeric entry throws.
					return new Collection<long>((stringValue.Split(new[] { ListSeparator }, StringSplitOptions.RemoveEmptyEntries)
						.Select(s => Convert.ToInt64(s, culture))
						.Take(MaxCollectionCount)).ToList());
				}

				return base.ConvertFrom(context, culture, value);
			}
		}

		#endregion
	}
}
