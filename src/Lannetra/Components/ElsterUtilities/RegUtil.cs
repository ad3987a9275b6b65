/*
 * Reads, writes, creates and deletes Windows registry keys and values, each addressed by one
 * string whose first segment names the hive. Every path-taking method splits that string at the
 * first backslash or forward slash. Only HKLM/HKEY_LOCAL_MACHINE and HKCU/HKEY_CURRENT_USER are
 * accepted, in any letter case. For value access, the last segment is the value name and the rest
 * is the key path. Reads fall back to an empty string, zero or a caller default when any part is
 * missing, and writes create the key first. Methods given an unknown hive or no separator return
 * without acting.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using Microsoft.Win32;
using VALVAVEL.Core.Diagnostics.LoggingV4;

namespace Lannetra.Components.ElsterUtilities
{
	public static class RegUtil
	{
		private static readonly Logger Log = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Reads a string value from the registry
		/// </summary>
		public static string GetRegString(string keyValueName)
		{
			// Only this reader checks for null; returning an empty string lets callers such as
			// Product pass the result straight to Directory.Exists.
			if (keyValueName == null)
			{
				return "";
			}

			string path = keyValueName;
			RegistryKey rootKey;
			string result = "";
			// Example: HKEY_LOCAL_MACHINE\SOFTWARE\A\Daten gives separatorIndex 18, hive
			// HKEY_LOCAL_MACHINE and subPath SOFTWARE\A\Daten. A string with no separator, such as
			// HKLM, returns an empty string.
			int separatorIndex = path.IndexOfAny(new char[] { '\\', '/' });
			if (separatorIndex == -1)
			{
				return "";
			}
			// Upper-casing makes the hive match case-insensitive, so hklm\... is accepted too.
			string hive = path.Substring(0, separatorIndex).ToUpper();
			switch (hive)
			{
				case "HKLM":
				case @"HKEY_LOCAL_MACHINE":
				{
					rootKey = Registry.LocalMachine;
					break;
				}
				case "HKCU":
				case @"HKEY_CURRENT_USER":
				{
					rootKey = Registry.CurrentUser;
					break;
				}
				default:
				{
					return "";
				}
			}
			string subPath = path.Substring(separatorIndex + 1);
			if (rootKey != null)
			{
				// Path.GetDirectoryName splits off the last segment. For SOFTWARE\A\Daten, the key
				// opened is SOFTWARE\A and the value read is Daten.
				string directoryName = Path.GetDirectoryName(subPath);
				if (directoryName != null)
				{
					using (RegistryKey key = rootKey.OpenSubKey(directoryName))
					{
						if (key == null)
						{
							return "";
						}
						string valueName = Path.GetFileName(subPath);
						// The as-cast turns a value of any non-string registry type, such as a
						// DWORD, into null, so it is also reported as an empty string.
						result = key.GetValue(valueName) as string;
						if (result == null)
						{
							return "";
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Reads an integer value from the registry
		/// </summary>
		public static int GetRegLong(string keyValueName)
		{
			// Same parsing as GetRegString, but every missing piece yields 0.
			string path = keyValueName;
			RegistryKey rootKey;
			int result = 0;
			int separatorIndex = path.IndexOfAny(new char[] { '\\', '/' });
			if (separatorIndex == -1)
			{
				return result;
			}
			string hive = path.Substring(0, separatorIndex).ToUpper();
			switch (hive)
			{
				case "HKLM":
				case @"HKEY_LOCAL_MACHINE":
				{
					rootKey = Registry.LocalMachine;
					break;
				}
				case "HKCU":
				case @"HKEY_CURRENT_USER":
				{
					rootKey = Registry.CurrentUser;
					break;
				}
				default:
				{
					return result;
				}
			}
			string subPath = path.Substring(separatorIndex + 1);
			if (rootKey != null)
			{
				string directoryName = Path.GetDirectoryName(subPath);
				if (directoryName != null)
				{
					using (RegistryKey key = rootKey.OpenSubKey(directoryName))
					{
						if (key == null)
						{
							return result;
						}
						string valueName = Path.GetFileName(subPath);
						object value = key.GetValue(valueName);
						if (value != null)
						{
							// The stored object is unboxed directly to int, so a value of any
							// other registry type makes this cast throw.
							result = (int)value;
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Provides a value generic type
		/// </summary>
		/// <typeparam name="T">generic type</typeparam>
		/// <param name="keyValueName">key in reg</param>
		/// <param name="defaultValue">value if not in reg</param>
		public static T GetRegValue<T>(string keyValueName, T defaultValue)
		{
			string path = keyValueName;
			RegistryKey rootKey;
			// The caller's default is returned unchanged whenever the path, key or value is
			// missing or conversion fails.
			T result = defaultValue;
			int separatorIndex = path.IndexOfAny(new char[] { '\\', '/' });
			if (separatorIndex == -1)
			{
				return result;
			}
			string hive = path.Substring(0, separatorIndex).ToUpper();
			switch (hive)
			{
				case "HKLM":
				case @"HKEY_LOCAL_MACHINE":
				{
					rootKey = Registry.LocalMachine;
					break;
				}
				case "HKCU":
				case @"HKEY_CURRENT_USER":
				{
					rootKey = Registry.CurrentUser;
					break;
				}
				default:
				{
					return result;
				}
			}
			string subPath = path.Substring(separatorIndex + 1);
			if (rootKey != null)
			{
				string directoryName = Path.GetDirectoryName(subPath);
				if (directoryName != null)
				{
					using (RegistryKey key = rootKey.OpenSubKey(directoryName))
					{
						if (key == null)
						{
							return result;
						}
						string valueName = Path.GetFileName(subPath);
						object value = key.GetValue(valueName);
						if (value != null)
						{
							try
							{
								// On an exact type match the value is used as it is. Otherwise the
								// raw registry object, for example a string written by
								// SetRegString, is converted to T.
								if (value.GetType() == typeof(T))
								{
									result = (T)value;
								}
								else
								{
									TypeConverter typeConverter;
									// Boolean defaults get ExtendedBooleanTypeConverter; every
									// other type uses the standard TypeDescriptor converter for T.
									if (defaultValue is bool)
									{
										typeConverter = new ExtendedBooleanTypeConverter();
									}
									else
									{
										typeConverter = TypeDescriptor.GetConverter(typeof(T));
									}
									result = (T)typeConverter.ConvertFrom(value);
								}
							}
							catch (Exception exception)
							{
								// Cast and conversion failures are logged as warnings and
								// swallowed. result still holds defaultValue, because the
								// assignment never ran.
								Log.Warn(exception, "RegUtil::GetRegValue");
							}
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Writes a string value to the registry
		/// </summary>
		public static void SetRegString(string keyValueName, string keyValue)
		{
			string path = keyValueName;
			int separatorIndex = path.IndexOfAny(new char[] { '\\', '/' });
			if (separatorIndex == -1)
			{
				return;
			}
			RegistryKey rootKey;
			string hive = path.Substring(0, separatorIndex).ToUpper();
			// Write helpers test the hive with if/else instead of a switch, but they accept the
			// same four names.
			if (hive == "HKLM" || hive == "HKEY_LOCAL_MACHINE")
			{
				rootKey = Registry.LocalMachine;
			}
			else
			{
				if (!(hive == "HKCU" || hive == "HKEY_CURRENT_USER"))
				{
					return;
				}
				rootKey = Registry.CurrentUser;
			}
			string subPath = path.Substring(separatorIndex + 1);
			if (rootKey != null)
			{
				string directoryName = Path.GetDirectoryName(subPath);
				if (directoryName != null)
				{
					// Opening for write first, and creating the key only when that fails, lets a
					// value be written under a key that did not exist yet. CreateSubKey also
					// creates missing intermediate keys.
					if (rootKey.OpenSubKey(directoryName, true) == null)
					{
						rootKey.CreateSubKey(directoryName);
					}

					using (RegistryKey key = rootKey.OpenSubKey(directoryName, true))
					{
						if (key == null)
						{
							return;
						}
						string valueName = Path.GetFileName(subPath);
						// A string passed without a kind is stored as a registry string value.
						key.SetValue(valueName, keyValue);
						key.Close();
					}
				}
			}
		}

		/// <summary>
		/// Writes a value with type DWORD to the registry
		/// </summary>
		public static void SetRegLong(string keyValueName, long keyValue)
		{
			string path = keyValueName;
			int separatorIndex = path.IndexOfAny(new char[] { '\\', '/' });
			if (separatorIndex == -1)
			{
				return;
			}
			RegistryKey rootKey;
			string hive = path.Substring(0, separatorIndex).ToUpper();
			if (hive == "HKLM" || hive == "HKEY_LOCAL_MACHINE")
			{
				rootKey = Registry.LocalMachine;
			}
			else
			{
				if (!(hive == "HKCU" || hive == "HKEY_CURRENT_USER"))
				{
					return;
				}
				rootKey = Registry.CurrentUser;
			}
			string subPath = path.Substring(separatorIndex + 1);
			if (rootKey != null)
			{
				string directoryName = Path.GetDirectoryName(subPath);
				if (directoryName != null)
				{
					if (rootKey.OpenSubKey(directoryName, true) == null)
					{
						rootKey.CreateSubKey(directoryName);
					}

					using (RegistryKey key = rootKey.OpenSubKey(directoryName, true))
					{
						if (key == null)
						{
							return;
						}
						string valueName = Path.GetFileName(subPath);
						// Forces the DWORD kind, so GetRegLong can read the value back through its
						// int cast.
						key.SetValue(valueName, keyValue, RegistryValueKind.DWord);
						key.Close();
					}
				}
			}
		}

		/// <summary>
		/// Checks whether a registry key exists
		/// </summary>
		public static bool RegKeyExists(string keyValueName)
		{
			string path = keyValueName;
			RegistryKey rootKey;
			int separatorIndex = path.IndexOfAny(new char[] { '\\', '/' });
			if (separatorIndex == -1)
			{
				return false;
			}
			string hive = path.Substring(0, separatorIndex).ToUpper();
			switch (hive)
			{
				case "HKLM":
				case @"HKEY_LOCAL_MACHINE":
				{
					rootKey = Registry.LocalMachine;
					break;
				}
				case "HKCU":
				case @"HKEY_CURRENT_USER":
				{
					rootKey = Registry.CurrentUser;
					break;
				}
				default:
				{
					return false;
				}
			}
			// Unlike the value helpers, the whole remainder is treated as a key path; no value
			// name is split off.
			string subPath = path.Substring(separatorIndex + 1);
			if (rootKey == null)
			{
				return false;
			}

			// A null from OpenSubKey is the only not-found signal used.
			using (RegistryKey key = rootKey.OpenSubKey(subPath))
			{
				if (key == null)
				{
					return false;
				}
				// An opened key exists; its native handle is not available under Mono.
				bool exists = true;
				key.Close();
				return exists;
			}
		}

		/// <summary>
		/// Creates a registry key including all missing parent keys
		/// </summary>
		public static void CreateRegKey(string keyValueName)
		{
			string path = keyValueName;
			RegistryKey currentKey;
			int separatorIndex = path.IndexOfAny(new char[] { '\\', '/' });
			if (separatorIndex == -1)
			{
				return;
			}
			string hive = path.Substring(0, separatorIndex).ToUpper();
			if (hive == "HKLM" || hive == "HKEY_LOCAL_MACHINE")
			{
				currentKey = Registry.LocalMachine;
			}
			else
			{
				if (!(hive == "HKCU" || hive == "HKEY_CURRENT_USER"))
				{
					return;
				}
				currentKey = Registry.CurrentUser;
			}
			string subPath = path.Substring(separatorIndex + 1);
			// Walks the path one segment at a time, starting at the hive. Each step checks
			// existence through RegKeyExists using the current key's full name, which begins with
			// the long hive name that RegKeyExists parses back. Example: at
			// HKEY_CURRENT_USER\SOFTWARE with part A, it checks HKEY_CURRENT_USER\SOFTWARE\A.
			foreach (string part in subPath.Split(new char[] { '\\', '/' }))
			{
				if (currentKey == null)
				{
					continue;
				}
				if (!RegKeyExists(string.Concat(currentKey.Name, '\\', part)))
				{
					// Both branches return the child key, which becomes the parent for the next
					// segment.
					currentKey = currentKey.CreateSubKey(part);
				}
				else
				{
					currentKey = currentKey.OpenSubKey(part, true);
				}
			}
		}

		/// <summary>
		/// Deletes a registry key with its whole subtree
		/// </summary>
		public static void DeleteRegPath(string regKeyPath)
		{
			int separatorIndex = regKeyPath.IndexOfAny(new char[] { '\\', '/' });
			if (separatorIndex == -1)
			{
				return;
			}
			RegistryKey rootKey;
			string hive = regKeyPath.Substring(0, separatorIndex).ToUpper();
			if (hive == "HKLM" || hive == "HKEY_LOCAL_MACHINE")
			{
				rootKey = Registry.LocalMachine;
			}
			else
			{
				if (!(hive == "HKCU" || hive == "HKEY_CURRENT_USER"))
				{
					return;
				}
				rootKey = Registry.CurrentUser;
			}
			if (rootKey != null)
			{
				// The false argument makes a missing key a no-op instead of an exception.
				rootKey.DeleteSubKeyTree(regKeyPath.Substring(separatorIndex + 1), false);
			}
		}

		/// <summary>
		/// Deletes all values of a registry key
		/// </summary>
		public static void DeleteRegPathSubFolders(string regKeyPath)
		{
			int separatorIndex = regKeyPath.IndexOfAny(new char[] { '\\', '/' });
			if (separatorIndex == -1)
			{
				return;
			}
			RegistryKey rootKey;
			string hive = regKeyPath.Substring(0, separatorIndex).ToUpper();
			if (hive == "HKLM" || hive == "HKEY_LOCAL_MACHINE")
			{
				rootKey = Registry.LocalMachine;
			}
			else
			{
				if (!(hive == "HKCU" || hive == "HKEY_CURRENT_USER"))
				{
					return;
				}
				rootKey = Registry.CurrentUser;
			}
			if (rootKey != null)
			{
				string subPath = regKeyPath.Substring(separatorIndex + 1);
				// Removes every value stored directly on this key; its subkeys and their values
				// stay in place. A missing key does nothing.
				using (RegistryKey key = rootKey.OpenSubKey(subPath, RegistryKeyPermissionCheck.ReadWriteSubTree))
				{
					if (key != null)
					{
						foreach (string valueName in key.GetValueNames())
						{
							key.DeleteValue(valueName, false);
						}
					}
				}
			}
		}

		/// <summary>
		/// Deletes a value from local machine
		/// </summary>
		public static void DeleteValueFromLocalMachine(string subKey, string value)
		{
			// subKey is a path below the hive with no hive prefix, unlike the string-path helpers.
			DeleteValue(Registry.LocalMachine, subKey, value);
		}

		/// <summary>
		/// Deletes a value from current user
		/// </summary>
		public static void DeleteValueFromCurrentUser(string subKey, string value)
		{
			DeleteValue(Registry.CurrentUser, subKey, value);
		}

		public static void DeleteValue(RegistryKey regKeyPath, string subKey, string value)
		{
			try
			{
				// Any failure, including a null subKey or missing access rights, is logged and not
				// rethrown. A missing key or value is silently ignored.
				using (RegistryKey registryKey = regKeyPath.OpenSubKey(subKey, true))
				{
					if (registryKey != null)
					{
						registryKey.DeleteValue(value, false);
					}
				}
			}
			catch (Exception exception)
			{
				Log.Error(CultureInfo.CurrentCulture, "Fehler bei RegUtil.DeleteValue RegKeyPath: {0}, subKey: {1}, value: {2}", regKeyPath, subKey, value);
				Log.Error(CultureInfo.CurrentCulture, "RegUtil.DeleteValue Exception: {0}", exception.ToString());
			}
		}
	}
}
