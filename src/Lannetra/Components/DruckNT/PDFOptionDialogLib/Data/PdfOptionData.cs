/*
 * Holds the PDF export options from a dialog and stores them as integer values under a
 * current-user registry key. SaveToRegistry turns the flags into codes through the three
 * Get…Option methods, and LoadFormRegistry turns stored codes back into flags. The
 * automatic-compression flag and the JPEG level are tied together: automatic means level None.
 * Both registry methods log any exception and rethrow it.
 */
using System;
using VALVAVEL.Core.Diagnostics.LoggingV4;
using Microsoft.Win32;

namespace Lannetra.Components.DruckNT.PDFOptionDialogLib.Data
{
    public class PdfOptionData
    {
        private static readonly Logger HmgLogger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static and shared by every instance, so all saves and loads use the current-user hive.
        /// </summary>
        private static RegistryKey hKey = Registry.CurrentUser;
        private const string regpath = "Software\\Lexware\\Amyuni";
        /// <summary>
        /// This initial true only applies to instances not built by LoadFormRegistry, which
        /// overwrites it.
        /// </summary>
        private bool _useAutoCompression = true;

        public bool UseAutoCompression
        {
            get => this._useAutoCompression;
            // Turning auto on forces None. Turning it off moves None up to Mittel, so a level is
            // always chosen, and keeps any other level as it is.
            set
            {
                this._useAutoCompression = value;
                if (value)
                    this.JpegCompression = JpegCompressionOption.None;
                else if (this.JpegCompression == JpegCompressionOption.None)
                    this.JpegCompression = JpegCompressionOption.Mittel;
            }
        }

        public JpegCompressionOption JpegCompression { get; set; }

        public bool CreatePdfA { get; set; }

        public bool Borderless { get; set; }

        public bool EmbedFonts { get; set; }

        public bool EmbedLicensedFonts { get; set; }

        public void SaveToRegistry()
        {
            try
            {
                // CreateSubKey opens the key, or creates it if it does not exist yet, so the first
                // save works.
                RegistryKey registryKey = hKey.CreateSubKey(regpath);
                registryKey.SetValue("PdfA", this.CreatePdfA ? (object) 1 : (object) 0, RegistryValueKind.DWord);
                registryKey.SetValue("Borderless", this.Borderless ? (object) 1 : (object) 0);
                registryKey.SetValue("Option", (object) this.GetAmyuniFilenameOptions());
                registryKey.SetValue("ImageOption", (object) this.GetAmyuniImageOption());
                registryKey.SetValue("JpegOption", (object) this.GetAmyuniJpegOptions());
            }
            catch (Exception ex)
            {
                PdfOptionData.HmgLogger.Error(ex, "Failed to save PDF Options to Registry");
                throw;
            }
        }

        /// <summary>
        /// Because this uses CreateSubKey, loading creates the key when it is absent. A missing
        /// value leaves the matching property at its default.
        /// </summary>
        public static PdfOptionData LoadFormRegistry()
        {
            try
            {
                PdfOptionData pdfOptionData = new PdfOptionData();
                RegistryKey registryKey = hKey.CreateSubKey(regpath);
                // Sets the backing field directly to avoid the setter's side effects. With no
                // JpegOption stored, the result is auto off at Mittel.
                pdfOptionData._useAutoCompression = false;
                pdfOptionData.JpegCompression = JpegCompressionOption.Mittel;
                if (registryKey != null)
                {
                    object pdfAValue = registryKey.GetValue("PdfA");
                    if (pdfAValue != null)
                        pdfOptionData.CreatePdfA = Convert.ToInt32(pdfAValue) > 0;
                    object borderlessValue = registryKey.GetValue("Borderless");
                    if (borderlessValue != null)
                        pdfOptionData.Borderless = Convert.ToInt32(borderlessValue) != 0;
                    object optionValue = registryKey.GetValue("Option");
                    if (optionValue != null)
                    {
                        int filenameOptions = Convert.ToInt32(optionValue);
                        // Any bit shared with the mask turns EmbedFonts on. For example, a saved
                        // 2097680 & 2097168 gives 2097168, which is true. A PDF/A save (6292112)
                        // also shares those bits, so it reloads with EmbedFonts on.
                        if ((filenameOptions & 2097168) > 0)
                            pdfOptionData.EmbedFonts = true;
                        if ((filenameOptions & (int)FILENAMEOPTIONS.EmbedLicensedFonts) > 0)
                            pdfOptionData.EmbedLicensedFonts = true;
                    }
                    object jpegOptionValue = registryKey.GetValue("JpegOption");
                    if (jpegOptionValue != null)
                    {
                        // Reverses GetAmyuniJpegOptions: 9, 7 and 3 give back Niedrig, Mittel and
                        // Hoch. ImageOption is written on save but is not read here.
                        switch (Convert.ToInt32(jpegOptionValue))
                        {
                            case 0:
                                pdfOptionData.JpegCompression = JpegCompressionOption.None;
                                pdfOptionData._useAutoCompression = true;
                                break;
                            case 3:
                                pdfOptionData._useAutoCompression = false;
                                pdfOptionData.JpegCompression = JpegCompressionOption.Hoch;
                                break;
                            case 7:
                                pdfOptionData._useAutoCompression = false;
                                pdfOptionData.JpegCompression = JpegCompressionOption.Mittel;
                                break;
                            case 9:
                                pdfOptionData._useAutoCompression = false;
                                pdfOptionData.JpegCompression = JpegCompressionOption.Niedrig;
                                break;
                            // Any code other than 3, 7 or 9 is treated like 0: automatic
                            // compression with level None.
                            default:
                                pdfOptionData.JpegCompression = JpegCompressionOption.None;
                                pdfOptionData._useAutoCompression = true;
                                break;
                        }
                    }
                }
                return pdfOptionData;
            }
            catch (Exception ex)
            {
                PdfOptionData.HmgLogger.Error(ex, "Failed to load PDF Options from Registry");
                throw;
            }
        }

        public int GetAmyuniImageOption()
        {
            // Derived only from CreatePdfA. Compression settings have no effect on it.
            return this.CreatePdfA ? 48 : 3;
        }

        public int GetAmyuniJpegOptions()
        {
            // None, and any other value, maps to 0, which LoadFormRegistry reads back as
            // automatic.
            switch (this.JpegCompression)
            {
                case JpegCompressionOption.Niedrig:
                    return 9;
                case JpegCompressionOption.Mittel:
                    return 7;
                case JpegCompressionOption.Hoch:
                    return 3;
                default:
                    return 0;
            }
        }

        public int GetAmyuniFilenameOptions()
        {
            // CreatePdfA takes precedence, so the font flags are ignored whenever it is set.
            if (this.CreatePdfA)
                return 6292112;
            if (this.EmbedFonts && this.EmbedLicensedFonts)
                return 6291984;
            if (this.EmbedFonts)
                return 2097680;
            return this.EmbedLicensedFonts ? (int)FILENAMEOPTIONS.EmbedLicensedFonts : 0;
        }
    }
}
