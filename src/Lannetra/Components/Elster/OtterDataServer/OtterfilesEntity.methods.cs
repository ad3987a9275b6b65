/*
 * Gives typed access to one stored record: a file's name and bytes, a tax-case and column id, a
 * year, delivery metadata and reserve slots of each basic type. The entity keeps no field values
 * of its own. Every property reads and writes through an IData object that the persistence runtime
 * assigns via IEntityDataHandler.Data, so that assignment must happen before any property or
 * Handle is used. The context passed at construction is kept for IEntity.Context and for resolving
 * the entity manager, while the relation cache is owned per instance and handed out by reference.
 */
using Hmg.Core.Persistence.Runtime;
using System;
using System.Collections.Generic;
using Hmg.Core.Persistence;

#pragma warning disable 1591
namespace Lannetra.Components.Elster.OtterDataServer
{
	/* Entity class */
	public sealed partial class OtterfilesEntity
    {
        /// <summary>
        /// Chains to the context constructor with a null context, so Context returns null and
        /// Manager asks the factory for a manager with a null context.
        /// </summary>
        private OtterfilesEntity() : this((IEntityContext)null) { }

		/// <summary>
		/// Created once per instance and returned by IEntity.RelatedEntitiesCache itself rather
		/// than as a copy, so entries the runtime adds persist for this entity's lifetime;
		/// Relations.All declares no relations for this type.
		/// </summary>
		private Dictionary<IRelationInfo, IRelatedEntityCollection> _relatedEntitiesCache = new Dictionary<IRelationInfo, IRelatedEntityCollection>();

		private OtterfilesEntity(IEntityContext context)
		{ _context = context; }

		/// <summary>
		/// Swapping this object changes what every property below returns, because none of them
		/// keeps a value of its own.
		/// </summary>
		IEntityData IEntityDataHandler.Data
		{
			get
			{ return _data; }
			// The cast makes the setter throw InvalidCastException for any object that does not
			// implement IData; a null value passes the cast and leaves every property throwing
			// NullReferenceException on its next access.
			set
			{ _data = (IData)value; }
		}

		IEntityContext IEntity.Context
		{
			get
			{ return _context; }
		}

		private IData _data;

		private IEntityContext _context;

		/// <summary>
		/// IData extends IEntityHandleProvider, so the cast succeeds for any assigned data object;
		/// with no data assigned it throws NullReferenceException.
		/// </summary>
		public IEntityHandle Handle
		{
			get
			{ return ((IEntityHandleProvider)_data).Handle; }
		}

		/// <summary>
		/// Each property from here on forwards straight to the same-named member of _data, with no
		/// validation or conversion; a null or empty string, or a zero int, is stored exactly as
		/// given.
		/// </summary>
		public string ColumnGuid
		{
			get
			{ return _data.ColumnGuid; }
			set
			{ _data.ColumnGuid = value; }
		}

		public string TaxCaseGuid
		{
			get
			{ return _data.TaxCaseGuid; }
			set
			{ _data.TaxCaseGuid = value; }
		}

		public string FileNameWithExtension
		{
			get
			{ return _data.FileNameWithExtension; }
			set
			{ _data.FileNameWithExtension = value; }
		}

		/// <summary>
		/// The getter and setter pass the array reference straight through, so changes made to the
		/// returned array's contents are seen by the data object as well.
		/// </summary>
		public byte[] FileAsBlob
		{
			get
			{ return _data.FileAsBlob; }
			set
			{ _data.FileAsBlob = value; }
		}

		public int Year
		{
			get
			{ return _data.Year; }
			set
			{ _data.Year = value; }
		}

		public string BereitstellungId
		{
			get
			{ return _data.BereitstellungId; }
			set
			{ _data.BereitstellungId = value; }
		}

		public string BereitstellungsTicket
		{
			get
			{ return _data.BereitstellungsTicket; }
			set
			{ _data.BereitstellungsTicket = value; }
		}

		public string MetaEMail
		{
			get
			{ return _data.MetaEMail; }
			set
			{ _data.MetaEMail = value; }
		}

		public string MetaEingangsTs
		{
			get
			{ return _data.MetaEingangsTs; }
			set
			{ _data.MetaEingangsTs = value; }
		}

		public string MetaKmArt
		{
			get
			{ return _data.MetaKmArt; }
			set
			{ _data.MetaKmArt = value; }
		}

		public string MetaAccountId
		{
			get
			{ return _data.MetaAccountId; }
			set
			{ _data.MetaAccountId = value; }
		}

		public string MetaLieferticket
		{
			get
			{ return _data.MetaLieferticket; }
			set
			{ _data.MetaLieferticket = value; }
		}

		public int MetaSchemaVersion
		{
			get
			{ return _data.MetaSchemaVersion; }
			set
			{ _data.MetaSchemaVersion = value; }
		}

		/// <summary>
		/// An unset value reads as default(DateTime), which is 0001-01-01 00:00:00, the same value
		/// ResetMetaVerfuegbarBis writes.
		/// </summary>
		public DateTime MetaVerfuegbarBis
		{
			get
			{ return _data.MetaVerfuegbarBis; }
			set
			{ _data.MetaVerfuegbarBis = value; }
		}

		public string DPReferenzId
		{
			get
			{ return _data.DPReferenzId; }
			set
			{ _data.DPReferenzId = value; }
		}

		public string DPEncoding
		{
			get
			{ return _data.DPEncoding; }
			set
			{ _data.DPEncoding = value; }
		}

		public int DPGroesse
		{
			get
			{ return _data.DPGroesse; }
			set
			{ _data.DPGroesse = value; }
		}

		public int ReserveInt1
		{
			get
			{ return _data.ReserveInt1; }
			set
			{ _data.ReserveInt1 = value; }
		}

		public int ReserveInt2
		{
			get
			{ return _data.ReserveInt2; }
			set
			{ _data.ReserveInt2 = value; }
		}

		public int ReserveInt3
		{
			get
			{ return _data.ReserveInt3; }
			set
			{ _data.ReserveInt3 = value; }
		}

		public string ReserveString1
		{
			get
			{ return _data.ReserveString1; }
			set
			{ _data.ReserveString1 = value; }
		}

		public string ReserveString2
		{
			get
			{ return _data.ReserveString2; }
			set
			{ _data.ReserveString2 = value; }
		}

		public string ReserveString3
		{
			get
			{ return _data.ReserveString3; }
			set
			{ _data.ReserveString3 = value; }
		}

		public byte[] ReserveBlob1
		{
			get
			{ return _data.ReserveBlob1; }
			set
			{ _data.ReserveBlob1 = value; }
		}

		public byte[] ReserveBlob2
		{
			get
			{ return _data.ReserveBlob2; }
			set
			{ _data.ReserveBlob2 = value; }
		}

		public byte[] ReserveBlob3
		{
			get
			{ return _data.ReserveBlob3; }
			set
			{ _data.ReserveBlob3 = value; }
		}

		public bool ReserveBool1
		{
			get
			{ return _data.ReserveBool1; }
			set
			{ _data.ReserveBool1 = value; }
		}

		public bool ReserveBool2
		{
			get
			{ return _data.ReserveBool2; }
			set
			{ _data.ReserveBool2 = value; }
		}

		public bool ReserveBool3
		{
			get
			{ return _data.ReserveBool3; }
			set
			{ _data.ReserveBool3 = value; }
		}

		public DateTime ReserveDate1
		{
			get
			{ return _data.ReserveDate1; }
			set
			{ _data.ReserveDate1 = value; }
		}

		public DateTime ReserveDate2
		{
			get
			{ return _data.ReserveDate2; }
			set
			{ _data.ReserveDate2 = value; }
		}

		public DateTime ReserveDate3
		{
			get
			{ return _data.ReserveDate3; }
			set
			{ _data.ReserveDate3 = value; }
		}

		/// <summary>
		/// Explicit implementation, so the cache is reachable only through an IEntity reference,
		/// not through the class itself.
		/// </summary>
		Dictionary<IRelationInfo, IRelatedEntityCollection> IEntity.RelatedEntitiesCache { get { return _relatedEntitiesCache; } }

		/// <summary>
		/// Each reset method goes through the public setter rather than touching _data directly, so
		/// it needs the same assigned data object and reaches whatever the IData setter does;
		/// references become null and value types their default, e.g. Year becomes 0 and
		/// ReserveBool1 becomes false.
		/// </summary>
		private void ResetColumnGuid()
		{ ColumnGuid = null; }

		private void ResetTaxCaseGuid()
		{ TaxCaseGuid = null; }

		private void ResetFileNameWithExtension()
		{ FileNameWithExtension = null; }

		private void ResetFileAsBlob()
		{ FileAsBlob = null; }

		private void ResetYear()
		{ Year = default(int); }

		private void ResetBereitstellungId()
		{ BereitstellungId = null; }

		private void ResetBereitstellungsTicket()
		{ BereitstellungsTicket = null; }

		private void ResetMetaEMail()
		{ MetaEMail = null; }

		private void ResetMetaEingangsTs()
		{ MetaEingangsTs = null; }

		private void ResetMetaKmArt()
		{ MetaKmArt = null; }

		private void ResetMetaAccountId()
		{ MetaAccountId = null; }

		private void ResetMetaLieferticket()
		{ MetaLieferticket = null; }

		private void ResetMetaSchemaVersion()
		{ MetaSchemaVersion = default(int); }

		private void ResetMetaVerfuegbarBis()
		{ MetaVerfuegbarBis = default(DateTime); }

		private void ResetDPReferenzId()
		{ DPReferenzId = null; }

		private void ResetDPEncoding()
		{ DPEncoding = null; }

		private void ResetDPGroesse()
		{ DPGroesse = default(int); }

		private void ResetReserveInt1()
		{ ReserveInt1 = default(int); }

		private void ResetReserveInt2()
		{ ReserveInt2 = default(int); }

		private void ResetReserveInt3()
		{ ReserveInt3 = default(int); }

		private void ResetReserveString1()
		{ ReserveString1 = null; }

		private void ResetReserveString2()
		{ ReserveString2 = null; }

		private void ResetReserveString3()
		{ ReserveString3 = null; }

		private void ResetReserveBlob1()
		{ ReserveBlob1 = null; }

		private void ResetReserveBlob2()
		{ ReserveBlob2 = null; }

		private void ResetReserveBlob3()
		{ ReserveBlob3 = null; }

		private void ResetReserveBool1()
		{ ReserveBool1 = default(bool); }

		private void ResetReserveBool2()
		{ ReserveBool2 = default(bool); }

		private void ResetReserveBool3()
		{ ReserveBool3 = default(bool); }

		private void ResetReserveDate1()
		{ ReserveDate1 = default(DateTime); }

		private void ResetReserveDate2()
		{ ReserveDate2 = default(DateTime); }

		private void ResetReserveDate3()
		{ ReserveDate3 = default(DateTime); }

		/// <summary>
		/// Resolved anew on every access from the kernel's factory, using this entity's stored
		/// context; nothing is cached, so a changed registration or context is picked up on the
		/// next call.
		/// </summary>
		private IEntityManager<OtterfilesEntity> Manager
		{
			get
			{
				return PersistenceKernel.Instance.GetService<IEntityManagerFactory>().GetManager<OtterfilesEntity>(_context);
			}
		}
	}
}
#pragma warning restore 1591
