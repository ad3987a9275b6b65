using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using VALVAVEL.Core.Diagnostics.LoggingV4;

namespace Lannetra.Components.ElsterUtilities
{
    /// <summary>
    /// Zur Verarbeitung von Zeichenfolgen
    /// durch Überladung der bereits vorhandenen String-Funktionen werden neue Funktionalitäten zur Verfügung gestellt.
    /// </summary>
    public static class StringUtil
    {
        #region Constant & Statics
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Used by IsLatin9String to test whether each character round-trips through ISO-8859-15.
		/// </summary>
		private static readonly Encoding Latin9 = Encoding.GetEncoding("ISO-8859-15");
        #endregion
        public static string Anonymize(string text)
        {
            return Anonymize(text, 0);
        }

        public static string Anonymize(string text, int startPos)
        {
            // A start position past the end returns the text unchanged; a null text throws here.
            if (startPos >= text.Length)
            {
                return text;
            }
            string ret = string.Empty;
            try
            {
                StringBuilder sb = new StringBuilder(text);
                for (int i = startPos; i < sb.Length; i++)
                {
                    char c = sb[i];
                    // Only ASCII letters and digits are masked, so length, spaces, punctuation and
                    // umlauts stay as they are.
                    if (c >= 'a' && c <= 'z') // lowercase
                    {
                        sb[i] = 'c';
                    }
                    if (c >= 'A' && c <= 'Z') // uppercase
                    {
                        sb[i] = 'C';
                    }
                    if (c >= '0' && c <= '9') // numbers
                    {
                        sb[i] = '9';
                    }
                }
                ret = sb.ToString();
            }
            catch (OutOfMemoryException)
            {
                string message = string.Format("OutOfMem: {0}", MethodBase.GetCurrentMethod().Name.ToString());
                Log.Trace(message.Substring(0, Math.Min(30, message.Length)));
            }
            // After an out-of-memory error the result is the empty string, not the input.
            return ret;
        }

        /// <summary>
        /// Der Name des Sicherheitsmerkmals darf die Sonderzeichen folgende
        /// Sonderzeichen nicht enthalten:
        /// *  \ / : ? " &lt; &gt; |
        /// </summary>
        /// <param name="value">Wert, der überprüft werden soll.</param>
        /// <returns>Wert ohne Sonderzeichen.</returns>
        public static string PathCompatible(string value)
        {
            string ret = value;

            char[] illegalChars = Path.GetInvalidPathChars();
            // Overwrites the last three entries of the invalid path character array with '\\', ':'
            // and '*', so the characters that were there are no longer replaced.
            illegalChars.SetValue('\\', illegalChars.Length - 1);
            illegalChars.SetValue(':', illegalChars.Length - 2);
            illegalChars.SetValue('*', illegalChars.Length - 3);
            illegalChars = illegalChars.Concat(new[] { '/', '?' }).ToArray();
            foreach (var illegal in illegalChars.Where(x => ret.Any(x2 => x2 == x)))
            {
                // Every match becomes '_', so the length never changes.
                ret = ret.Replace(illegal, '_');
            }
            return ret;
        }

        /// <summary>
        /// Überprüft, ob ein String nur alphanumerische Ziffern und optional auch
        /// einen bestimmten Zeichensatz bzw. Einzelzeichen enthält (charSet)
        /// </summary>
        /// <param name="valueToCheck">der zu überprüfende String</param>
        /// <param name="charSet">der zulässige Zeichensatz/zulässige Einzelzeichen</param>
        /// <param name="numeric">Ziffern erlaubt?</param>
        public static bool IsAlphanumericOrAdditionalChar(string valueToCheck, string charSet, bool numeric)
        {
            var chars = valueToCheck.ToCharArray();
            foreach (int ch in chars)
            {
                // Compares code points so that only ASCII letters count as alphanumeric, not
                // umlauts or other Unicode letters.
                if ((ch < 65 || ch > 90) && // AZ
                    (ch < 97 || ch > 122) && // az
                    !(numeric && (ch >= 48 && ch <= 57))) // 09
                {
                    // A null or whitespace-only charSet allows no extra characters at all.
                    if (string.IsNullOrWhiteSpace(charSet))
                    {
                        return false;
                    }
                    int i;
                    for (i = 0; i < charSet.Length; i++)
                    {
                        int ch2 = charSet[i];
                        if (ch == ch2)
                        {
                            break;
                        }
                    }
                    // The loop ran through without a break, so the character is not in charSet.
                    if (i == charSet.Length)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Translates a <code>SecureString</code> to a string.
        /// </summary>
        /// <param name="value">the value as <code>SecureString</code></param>
        /// <returns>the value as <code>string</code></returns>
        public static string SecureStringToString(SecureString value)
        {
            if (value == null)
            {
                return null;
            }

            var valuePtr = IntPtr.Zero;
            try
            {
                valuePtr = Marshal.SecureStringToGlobalAllocUnicode(value);
                return Marshal.PtrToStringUni(valuePtr);
            }
            finally
            {
                // Clears the unmanaged copy before freeing it, so the plain text stays only in the
                // returned managed string.
                Marshal.ZeroFreeGlobalAllocUnicode(valuePtr);
            }
        }

        /// <summary>
        /// Translates a <code>string</code> to a <code>SecureString</code>.
        /// </summary>
        /// <param name="value">the value as <code>string</code></param>
        /// <returns>the value as <code>SecureString</code></returns>
        public static SecureString StringToSecureString(string value)
        {
            SecureString secure = new SecureString();
            // A null value throws here; an empty value gives an empty SecureString.
            if (value.Length > 0)
            {
                foreach (char c in value.ToCharArray())
                {
                    secure.AppendChar(c);
                }
            }

            return secure;
        }

		/// <summary>
		/// Filters characters which are not valid in EricString
		/// </summary>
		/// <param name="input">string</param>
		/// <returns>Valid EricString</returns>
		public static string GetValidEricString(string input)
		{
			// http://eric.osuv.de/Site/eric-pc/desktop/default/pdf/ReleaseNotes-EricDLLHeaderCPPMSWin32.de.pdf
			// REMARK: A string filter on server side is obviously not enough because we do not want to generate too big xml files.
			// On server side there arera filters which are described in tax-documentation (not application documentation)
			// for trimming which would be unnecessary for th client to do.
			if (string.IsNullOrEmpty(input))
			{
				return input;
			}

			// Replace some hard coded values which might not be valid in EricString but occur quiet often in tax documents
			input = input.Replace("¯", "");
			input = input.Replace("°", "");
			//REMARK: Middle dot (beeing valid in Latin9 but not in EricString) gets replaced by regular dot
			input = input.Replace("·", ".");
			input = input.Replace("©", "C");
			// &#65533; is Unicode Character 'REPLACEMENT CHARACTER' (U+fffd) representing an unknown character
			if (input.Contains(Convert.ToString((char)0xfffd)))
			{
				input = input.Replace(Convert.ToString((char)0xfffd), "");
			}

			string ret = string.Empty;
			try
			{
				StringBuilder sb = new StringBuilder();
				foreach (char c in input)
				{
					// Characters are checked one by one, so invalid ones are removed while the
					// rest keep their order.
					if (IsValidEricString(c.ToString()))
					{
						sb.Append(c);
					}
				}
				ret = sb.ToString();
			}
			catch (OutOfMemoryException)
			{
				string message = string.Format("OutOfMem: {0}", MethodBase.GetCurrentMethod().Name.ToString());
				Log.Trace(message.Substring(0, Math.Min(30, message.Length)));
			}
			return ret;
		}

		/// <summary>
		/// REMARK : Check https://eric.osuv.de/eric/dokumentation/Downloads
		///			 ReleaseNotes-EricDLLHeaderCPPMSWin32.de.pdf
		///			 IEricBuffer::IsValidEricString
		///			 7.3.5
		/// </summary>
		public static bool IsValidEricString(string input)
		{
			if (string.IsNullOrEmpty(input))
			{
				// Empty or null counts as valid, in line with IsLatin9String.
				return true;
			}

			// These characters exist in Latin9 but are still refused, so the Latin9 check by
			// itself is not enough.
			bool isValid = IsLatin9String(input);
			// Ericbuffer beherrscht folgende Zeichen in Mindestlaenge 1 nicht
			if (input.Contains(Convert.ToString((char)0xA0)) || // geschuetztes Leerzeichen unbekannt
				input.Contains(Convert.ToString((char)0xAD)) || // weiches Trennzeichen unbekannt
				input.Contains(Convert.ToString((char)0xB6)) || // ¶ Absatzzeichen unbekannt
				input.Contains(Convert.ToString((char)0x201E)) || // „ unbekannt
				input.Contains(Convert.ToString((char)0xB7)) || // · Mittenpunkt unbekannt
				input.Contains(Convert.ToString((char)0xA9))) // © Copyright-Zeichen unbekannt
			{
				isValid = false;
			}
			return isValid;
		}

		/// <summary>
		/// Determines whether a string contains only characters which do
		/// exist in codepage ISO-8859-15
		/// </summary>
		/// <param name="input">String to check</param>
		/// <returns>true if string is in Latin9</returns>
		public static bool IsLatin9String(string input)
		{
			if (string.IsNullOrEmpty(input))
			{
				return true;
			}

			// Characters the encoding cannot represent turn into a replacement character, so the
			// decoded text differs from the input.
			byte[] bytes = Latin9.GetBytes(input);
			string output = Latin9.GetString(bytes);

			return input.Equals(output);
		}

		public static byte[] StringToByteArray(string str)
		{
			if (string.IsNullOrEmpty(str))
			{
				// Null is turned into an empty array instead of an exception.
				str = string.Empty; // to avoid System.ArgumentNullException : Value cannot be null. Parameter name: chars
			}
			UTF8Encoding enc = new UTF8Encoding();
			Log.Trace("ElsterUtilities StringToByteArray Set UTF8 Encoding");

			return enc.GetBytes(str);
		}

		public static string ByteArrayToString(byte[] arr)
		{
			if (arr == null)
			{
				return string.Empty;
			}
			UTF8Encoding enc = new UTF8Encoding();
			Log.Trace("ElsterUtilities ByteArrayToString Set Encoding");

			return enc.GetString(arr);
		}

        /// <summary>
        /// Nullable DateTime in string in format YYYYMMDDHHMMSS
        /// </summary>
        /// <param name="dateTime">Nullable DateTime</param>
        /// <returns>Value as string in format YYYYMMDDHHMMSS</returns>
        public static string YYYYMMDDHHmmssFromDateTime(DateTime? dateTime)
        {
            // A null value throws InvalidOperationException here.
            return string.Format("{0:yyyyMMddHHmmss}", dateTime.Value);
        }

    }
}
