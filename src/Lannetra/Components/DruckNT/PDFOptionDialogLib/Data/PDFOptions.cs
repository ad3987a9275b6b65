/*
 * Declares int-backed bit-flag sets for PDF output and image options, combined with bitwise OR,
 * and one plain ordinal enum for JPEG compression.
 */
using System;
namespace Lannetra.Components.DruckNT.PDFOptionDialogLib.Data
{
    [Flags]
    public enum FILENAMEOPTIONS
    {
        NoPrompt = 0x00000001,
        UseFileName = 0x00000002,
        Concatenate = 0x00000004,
        DisableCompression = 0x00000008,
        /// <summary>
        /// JpegLevelHigh is 0x20000 | 0x40000 = 0x60000, so HasFlag(JpegLevelLow) is also true for
        /// High; mask with 0x60000 and compare to read the level.
        /// </summary>
        JpegLevelLow = 0x00020000,
        JpegLevelMedium = 0x00040000,
        JpegLevelHigh = 0x00060000,
        EmbedFonts = 0x00000010,
        EmbedLicensedFonts = 0x00400000,
        EmbedStandardFonts = 0x00200000,
        BroadcastMessages = 0x00000020,
        PrintWatermark = 0x00000040,
        MultilingualSupport = 0x00000080,
        EncryptDocument = 0x00000100,
        FullEmbed = 0x00000200,
        Jpeg2000Compression = 0x01000000,
        EncryptDocument128 = 0x40000000,
        /// <summary>
        /// The unchecked cast sets the sign bit, so this value is int.MinValue and any word holding
        /// it is negative.
        /// </summary>
        AutoImageCompression = unchecked((int)0x80000000)
    }

    [Flags]
    public enum IMAGEOPTIONS
    {
        IO_NODUPLICATES = 0x00000001,
        IO_DOWNSAMPLE = 0x00000002,
        IO_CONVERTTOCMYK = 0x00000004,
        IO_OUTPUTPDFA = 0x00000008, //8
        IO_XMPMETADATA = 0x00000010, //16
        IO_OUTPUTPDFA8 = 0x00000020, //32
        IO_NOPRECOMPRESSED = 0x00000040,
        IO_OUTPUTPDFX1 = 0x00000080, //128
        IO_OUTPUTPDFX3 = 0x00000100, //256
        IO_COMPRESSJBIG2 = 0x00000200, //512
        IO_ENABLEEPS = 0x40000000,
        IO_SIMPOSTSCRIPT = unchecked((int)0x80000000)
    }

    [Flags]
    public enum JPEGLEVEL
    {
        /// <summary>
        /// LOW is 3, GOOD 7, HIGH 9; the bits overlap, so HasFlag(LOW) is true for GOOD, while HIGH
        /// shares only bit 1 with LOW.
        /// </summary>
        LOW = 2 | 1,
        GOOD = 4 | 2 | 1,
        HIGH = 8 | 1
    }

    /// <summary>
    /// Plain ordinals 0 to 3, not flags.
    /// </summary>
    public enum JpegCompressionOption
    {
        None = 0,
        Niedrig = 1,
        Mittel = 2,
        Hoch = 3
    }
}
