using Hmg.Core.Persistence;
using Hmg.Core.Persistence.Runtime;
using System;
using System.Collections.Generic;

#pragma warning disable 1591
namespace Lannetra.Components.Elster.OtterDataServer
{
	[System.CodeDom.Compiler.GeneratedCodeAttribute("Tallatix EntityDesigner", "3.0")]
	public sealed partial class OtterfilesEntity : IEntity, IEntityHandleProvider, IEntityDataHandler
	{
		public sealed class Fields
		{
			private Fields() {}
			private static IFieldInfo _columnGuid = new FieldInfo(typeof(OtterfilesEntity), "ColumnGuid");
			public static IFieldInfo ColumnGuid { get { return _columnGuid; } }
			private static IFieldInfo _taxCaseGuid = new FieldInfo(typeof(OtterfilesEntity), "TaxCaseGuid");
			public static IFieldInfo TaxCaseGuid { get { return _taxCaseGuid; } }
			private static IFieldInfo _fileNameWithExtension = new FieldInfo(typeof(OtterfilesEntity), "FileNameWithExtension");
			public static IFieldInfo FileNameWithExtension { get { return _fileNameWithExtension; } }
			private static IFieldInfo _fileAsBlob = new FieldInfo(typeof(OtterfilesEntity), "FileAsBlob");
			public static IFieldInfo FileAsBlob { get { return _fileAsBlob; } }
			private static IFieldInfo _year = new FieldInfo(typeof(OtterfilesEntity), "Year");
			public static IFieldInfo Year { get { return _year; } }
			private static IFieldInfo _bereitstellungId = new FieldInfo(typeof(OtterfilesEntity), "BereitstellungId");
			public static IFieldInfo BereitstellungId { get { return _bereitstellungId; } }
			private static IFieldInfo _bereitstellungsTicket = new FieldInfo(typeof(OtterfilesEntity), "BereitstellungsTicket");
			public static IFieldInfo BereitstellungsTicket { get { return _bereitstellungsTicket; } }
			private static IFieldInfo _metaEMail = new FieldInfo(typeof(OtterfilesEntity), "MetaEMail");
			public static IFieldInfo MetaEMail { get { return _metaEMail; } }
			private static IFieldInfo _metaEingangsTs = new FieldInfo(typeof(OtterfilesEntity), "MetaEingangsTs");
			public static IFieldInfo MetaEingangsTs { get { return _metaEingangsTs; } }
			private static IFieldInfo _metaKmArt = new FieldInfo(typeof(OtterfilesEntity), "MetaKmArt");
			public static IFieldInfo MetaKmArt { get { return _metaKmArt; } }
			private static IFieldInfo _metaAccountId = new FieldInfo(typeof(OtterfilesEntity), "MetaAccountId");
			public static IFieldInfo MetaAccountId { get { return _metaAccountId; } }
			private static IFieldInfo _metaLieferticket = new FieldInfo(typeof(OtterfilesEntity), "MetaLieferticket");
			public static IFieldInfo MetaLieferticket { get { return _metaLieferticket; } }
			private static IFieldInfo _metaSchemaVersion = new FieldInfo(typeof(OtterfilesEntity), "MetaSchemaVersion");
			public static IFieldInfo MetaSchemaVersion { get { return _metaSchemaVersion; } }
			private static IFieldInfo _metaVerfuegbarBis = new FieldInfo(typeof(OtterfilesEntity), "MetaVerfuegbarBis");
			public static IFieldInfo MetaVerfuegbarBis { get { return _metaVerfuegbarBis; } }
			private static IFieldInfo _dPReferenzId = new FieldInfo(typeof(OtterfilesEntity), "DPReferenzId");
			public static IFieldInfo DPReferenzId { get { return _dPReferenzId; } }
			private static IFieldInfo _dPEncoding = new FieldInfo(typeof(OtterfilesEntity), "DPEncoding");
			public static IFieldInfo DPEncoding { get { return _dPEncoding; } }
			private static IFieldInfo _dPGroesse = new FieldInfo(typeof(OtterfilesEntity), "DPGroesse");
			public static IFieldInfo DPGroesse { get { return _dPGroesse; } }
			private static IFieldInfo _reserveInt1 = new FieldInfo(typeof(OtterfilesEntity), "ReserveInt1");
			public static IFieldInfo ReserveInt1 { get { return _reserveInt1; } }
			private static IFieldInfo _reserveInt2 = new FieldInfo(typeof(OtterfilesEntity), "ReserveInt2");
			public static IFieldInfo ReserveInt2 { get { return _reserveInt2; } }
			private static IFieldInfo _reserveInt3 = new FieldInfo(typeof(OtterfilesEntity), "ReserveInt3");
			public static IFieldInfo ReserveInt3 { get { return _reserveInt3; } }
			private static IFieldInfo _reserveString1 = new FieldInfo(typeof(OtterfilesEntity), "ReserveString1");
			public static IFieldInfo ReserveString1 { get { return _reserveString1; } }
			private static IFieldInfo _reserveString2 = new FieldInfo(typeof(OtterfilesEntity), "ReserveString2");
			public static IFieldInfo ReserveString2 { get { return _reserveString2; } }
			private static IFieldInfo _reserveString3 = new FieldInfo(typeof(OtterfilesEntity), "ReserveString3");
			public static IFieldInfo ReserveString3 { get { return _reserveString3; } }
			private static IFieldInfo _reserveBlob1 = new FieldInfo(typeof(OtterfilesEntity), "ReserveBlob1");
			public static IFieldInfo ReserveBlob1 { get { return _reserveBlob1; } }
			private static IFieldInfo _reserveBlob2 = new FieldInfo(typeof(OtterfilesEntity), "ReserveBlob2");
			public static IFieldInfo ReserveBlob2 { get { return _reserveBlob2; } }
			private static IFieldInfo _reserveBlob3 = new FieldInfo(typeof(OtterfilesEntity), "ReserveBlob3");
			public static IFieldInfo ReserveBlob3 { get { return _reserveBlob3; } }
			private static IFieldInfo _reserveBool1 = new FieldInfo(typeof(OtterfilesEntity), "ReserveBool1");
			public static IFieldInfo ReserveBool1 { get { return _reserveBool1; } }
			private static IFieldInfo _reserveBool2 = new FieldInfo(typeof(OtterfilesEntity), "ReserveBool2");
			public static IFieldInfo ReserveBool2 { get { return _reserveBool2; } }
			private static IFieldInfo _reserveBool3 = new FieldInfo(typeof(OtterfilesEntity), "ReserveBool3");
			public static IFieldInfo ReserveBool3 { get { return _reserveBool3; } }
			private static IFieldInfo _reserveDate1 = new FieldInfo(typeof(OtterfilesEntity), "ReserveDate1");
			public static IFieldInfo ReserveDate1 { get { return _reserveDate1; } }
			private static IFieldInfo _reserveDate2 = new FieldInfo(typeof(OtterfilesEntity), "ReserveDate2");
			public static IFieldInfo ReserveDate2 { get { return _reserveDate2; } }
			private static IFieldInfo _reserveDate3 = new FieldInfo(typeof(OtterfilesEntity), "ReserveDate3");
			public static IFieldInfo ReserveDate3 { get { return _reserveDate3; } }
			private static IFieldInfo[] _all = new IFieldInfo[] { _columnGuid, _taxCaseGuid, _fileNameWithExtension, _fileAsBlob, _year, _bereitstellungId, _bereitstellungsTicket, _metaEMail, _metaEingangsTs, _metaKmArt, _metaAccountId, _metaLieferticket, _metaSchemaVersion, _metaVerfuegbarBis, _dPReferenzId, _dPEncoding, _dPGroesse, _reserveInt1, _reserveInt2, _reserveInt3, _reserveString1, _reserveString2, _reserveString3, _reserveBlob1, _reserveBlob2, _reserveBlob3, _reserveBool1, _reserveBool2, _reserveBool3, _reserveDate1, _reserveDate2, _reserveDate3 };
			public static IEnumerable<IFieldInfo> All { get { return _all; } }
		}
		public interface IData : IEntityData, IEntityHandleProvider, IModifiedFlagProvider
		{
			string ColumnGuid { get; set; }
			string TaxCaseGuid { get; set; }
			string FileNameWithExtension { get; set; }
			byte[] FileAsBlob { get; set; }
			int Year { get; set; }
			string BereitstellungId { get; set; }
			string BereitstellungsTicket { get; set; }
			string MetaEMail { get; set; }
			string MetaEingangsTs { get; set; }
			string MetaKmArt { get; set; }
			string MetaAccountId { get; set; }
			string MetaLieferticket { get; set; }
			int MetaSchemaVersion { get; set; }
			DateTime MetaVerfuegbarBis { get; set; }
			string DPReferenzId { get; set; }
			string DPEncoding { get; set; }
			int DPGroesse { get; set; }
			int ReserveInt1 { get; set; }
			int ReserveInt2 { get; set; }
			int ReserveInt3 { get; set; }
			string ReserveString1 { get; set; }
			string ReserveString2 { get; set; }
			string ReserveString3 { get; set; }
			byte[] ReserveBlob1 { get; set; }
			byte[] ReserveBlob2 { get; set; }
			byte[] ReserveBlob3 { get; set; }
			bool ReserveBool1 { get; set; }
			bool ReserveBool2 { get; set; }
			bool ReserveBool3 { get; set; }
			DateTime ReserveDate1 { get; set; }
			DateTime ReserveDate2 { get; set; }
			DateTime ReserveDate3 { get; set; }
		}
		public sealed class Relations
		{
			private Relations() {}
			private static IRelationInfo[] _all = new IRelationInfo[] { };
			public static IEnumerable<IRelationInfo> All { get { return _all; } }
		}
	}
}
#pragma warning restore 1591
