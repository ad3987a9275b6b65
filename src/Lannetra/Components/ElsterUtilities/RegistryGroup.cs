/*
 * Holds a named set of typed settings in memory and stores them as string values under one
 * registry key, which is created when the group is constructed. Callers register each name with
 * its type, a default and optionally a TypeConverter, then use LoadValues, GetValue, SetValue and
 * SaveValues. Values are written as strings and converted back on load with the item's converter
 * or the type's TypeDescriptor converter. An empty or missing stored string restores the default.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;
using System.Text;

using VALVAVEL.Core.Diagnostics.LoggingV4;

namespace Lannetra.Components.ElsterUtilities
{
	internal class RegistryGroup
	{
		private static readonly Logger Log = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// One setting's declared type, current value, default and optional converter.
		/// </summary>
		private class RegistryItem
		{
			private bool _defaultValueSpecified;
			private object _defaultValue;

			public Type Type { get; private set; }

			public object Value { get; set; }

			public object DefaultValue
			{
				get
				{
					// When calling the constructor of this class, defaultValue can be set to null (for example in case of
					// generic types).
					// The a-priori behavior of this method would be to return null. This is inconsistent with what is stated on MSDN
					// (https://msdn.microsoft.com/de-de/library/ms228362.aspx), which was make sure to provide default values in
					// any case.
					// We do this here by making the defaultValue field nullable and provide an "isset" field, which signalizes,
					// whether a default value was set in the constructor or has to be constructed.
					return _defaultValueSpecified ? _defaultValue : Activator.CreateInstance(Type);
				}
				private set
				{
					_defaultValueSpecified = true;
					_defaultValue = value;
				}
			}

			public TypeConverter Converter { get; private set; }

			public RegistryItem(Type type, object defaultValue, TypeConverter converter = null)
			{
				if (defaultValue != null && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
				{
					Nullable.GetUnderlyingType(type);
				}
				Type = type;
				Value = defaultValue;
				DefaultValue = defaultValue;
				Converter = converter;
			}

			/// <summary>
			/// Used for collections. Value stays null until a load or GetValue fills it with the
			/// default, which here is a new empty instance created by Activator.
			/// </summary>
			public RegistryItem(Type type, TypeConverter converter = null)
			{
				Type = type;
				Converter = converter;
			}
		}

		private readonly Dictionary<string, RegistryItem> _items;
		private readonly string _baseDir;

		public RegistryGroup(string registryBaseDir)
		{
			// The trailing backslash makes the item name the last path segment, so RegUtil uses it
			// as the value name. Example: base X\Y and item Z write value Z under key X\Y.
			_baseDir = registryBaseDir.EndsWith(@"\") ? registryBaseDir : registryBaseDir + @"\";
			_items = new Dictionary<string, RegistryItem>();

			// Creating the key eagerly means that constructing a group already touches the
			// registry.
			RegUtil.CreateRegKey(_baseDir);
		}

		public void RegisterItem<T>(string name, T defaultValue)
		{
			Type type = typeof(T);

			// Registering the same name again replaces the earlier item.
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Collection<>))
			{
				throw new ArgumentException(string.Format("Type {0} cannot be registered with RegisterItem. Use RegisterCollectionItem instead.", type));
			}

			_items[name] = new RegistryItem(typeof(T), defaultValue);
		}

		public void RegisterItem<T>(string name, T defaultValue, TypeConverter converter)
		{
			Type type = typeof(T);

			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Collection<>))
			{
				throw new ArgumentException(string.Format("Type {0} cannot be registered with RegisterItem. Use RegisterCollectionItem instead.", type));
			}

			_items[name] = new RegistryItem(typeof(T), defaultValue, converter);
		}

		public void RegisterCollectionItem<T>(string name, TypeConverter converter)
		{
			// Converter must munch only the underlying type (elements of the collection), not on the Collection type itself
			_items[name] = new RegistryItem(typeof(Collection<T>), converter);
		}

		public void SetValue<T>(string itemName, T value)
		{
			// Unlike GetValue, this does no type check. An unregistered name throws from the
			// dictionary.
			_items[itemName].Value = value;
		}

		public T GetValue<T>(string itemName)
		{
			RegistryItem item = _items[itemName];

			// The requested type must equal the registered type exactly; an item registered as int
			// cannot be read as long or object.
			if (item.Type != typeof(T))
			{
				throw new ArgumentException(string.Format("Requested type {0} does not match the type {1} specified for registry value \"{2}\".", typeof(T), item.Type, itemName));
			}

			// A null value, for example after SetValue(name, null), is replaced by the default and
			// stored back.
			if (item.Value == null)
			{
				item.Value = item.DefaultValue;
			}
			return (T) item.Value;
		}

		public void SaveValues()
		{
			try
			{
				StringBuilder sb = new StringBuilder();
				sb.Append("Save values to registry: ");
				foreach (KeyValuePair<string, RegistryItem> pair in _items)
				{
					string key = pair.Key;
					RegistryItem item = pair.Value;
					// Convert.ToString turns null into an empty string, which LoadValues then
					// treats as missing, restoring the default.
					Converter<object, string> converter = item.Converter == null
						? new Converter<object, string>(Convert.ToString)
						: v => item.Converter.ConvertToString(v);

					string value = converter(item.Value);
					RegUtil.SetRegString(_baseDir + key, value);
					sb.Append(string.Format("(field \"{0}\", value \"{1}\") ", key, value));
				}
				Log.Debug(sb.ToString());
			}
			catch (OutOfMemoryException)
			{
				const string messageOnOutOfMem = "OutOfMem: ";
				string methodNameSS = MethodBase.GetCurrentMethod().Name.ToString();
				string messageSS = messageOnOutOfMem + methodNameSS;
				// "OutOfMem: " plus SaveValues is 20 characters, so the 30-character cut leaves it
				// whole. Items written before the failure stay written.
				Log.Trace(messageSS.Substring(0, Math.Min(30, messageSS.Length)));
				return;
			}
		}

		public void LoadValues()
		{
			try
			{
				StringBuilder sb = new StringBuilder();
				sb.Append("Load values from registry: ");
				foreach (KeyValuePair<string, RegistryItem> pair in _items)
				{
					string key = pair.Key;
					RegistryItem item = pair.Value;
					// A null default makes a missing value come back as null, which the empty
					// check below handles.
					string value = RegUtil.GetRegValue(_baseDir + key, ((string) null));

					if (string.IsNullOrEmpty(value))
					{
						item.Value = item.DefaultValue;
					}
					else
					{
						Converter<string, object> converter = item.Converter == null
							? v => TypeDescriptor.GetConverter(item.Type).ConvertFrom(v)
							: v => item.Converter.ConvertFromString(value);

						item.Value = converter(value);
					}
					sb.Append(string.Format("(field \"{0}\", value \"{1}\") ", key, value));
				}
				Log.Debug(sb.ToString());
			}
			catch (OutOfMemoryException)
			{
				const string messageOnOutOfMem = "OutOfMem: ";
				string methodNameSS = MethodBase.GetCurrentMethod().Name.ToString();
				string messageSS = messageOnOutOfMem + methodNameSS;
				Log.Trace(messageSS.Substring(0, Math.Min(30, messageSS.Length)));
				return;
			}
		}

		/// <summary>
		/// Resets every item in memory only; the registry is not touched until SaveValues.
		/// </summary>
		public void LoadDefaultValues()
		{
			foreach (RegistryItem item in _items.Values)
			{
				item.Value = item.DefaultValue;
			}
		}
	}
}
