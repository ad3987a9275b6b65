/*
 * Wraps a swappable data store that the persistence layer assigns through IEntityDataHandler.Data,
 * and forwards every public property to it. The entity itself holds only its context, a
 * per-instance related-entity cache and the current store. The Fields class gives static field
 * descriptors for each property.
 */
using System.Collections.Generic;
using Hmg.Core.Persistence;

namespace Lannetra.Components.ElsterFalconDataServer
{
    /// <summary>
    /// One stored certificate: the tax case it belongs to, the certificate file and its PIN (kept
    /// encrypted). The values live in the data store the persistence layer assigns.
    /// </summary>
    public sealed class CertificatesEntity : IEntity, IEntityHandleProvider, IEntityDataHandler
    {
        private readonly Dictionary<IRelationInfo, IRelatedEntityCollection> _relatedEntitiesCache = new Dictionary<IRelationInfo, IRelatedEntityCollection>();
        private readonly IEntityContext _context;
        /// <summary>
        /// This is null until Data is assigned, so reading or writing any property before then
        /// throws NullReferenceException.
        /// </summary>
        private IData _data;

        /// <summary>
        /// The constructor is private, so no other type can call it directly, and the context stays
        /// fixed for the entity's lifetime.
        /// </summary>
        private CertificatesEntity(IEntityContext context)
        {
            _context = context;
        }

        IEntityContext IEntity.Context
        {
            get { return _context; }
        }

        Dictionary<IRelationInfo, IRelatedEntityCollection> IEntity.RelatedEntitiesCache
        {
            get { return _relatedEntitiesCache; }
        }

        IEntityData IEntityDataHandler.Data
        {
            get { return _data; }
            // The cast throws InvalidCastException if the assigned data does not implement this
            // entity's IData, while null passes through.
            set { _data = (IData)value; }
        }

        public IEntityHandle Handle
        {
            // The handle is read from the current store, so it follows whichever data object was
            // assigned last.
            get { return ((IEntityHandleProvider)_data).Handle; }
        }

        public string TaxCaseGuid
        {
            get { return _data.TaxCaseGuid; }
            set { _data.TaxCaseGuid = value; }
        }

        public byte[] CertificateAsBlob
        {
            get { return _data.CertificateAsBlob; }
            set { _data.CertificateAsBlob = value; }
        }

        public string Pin
        {
            get { return _data.Pin; }
            set { _data.Pin = value; }
        }

        public sealed class Fields
        {
            private Fields() { }
            /// <summary>
            /// Each descriptor names its property by a plain string, so renaming a property without
            /// updating the string breaks the match.
            /// </summary>
            public static IFieldInfo TaxCaseGuid { get; } = new FieldInfo(typeof(CertificatesEntity), "TaxCaseGuid");
            public static IFieldInfo CertificateAsBlob { get; } = new FieldInfo(typeof(CertificatesEntity), "CertificateAsBlob");
            public static IFieldInfo Pin { get; } = new FieldInfo(typeof(CertificatesEntity), "Pin");
        }

        public interface IData : IEntityData, IEntityHandleProvider, IModifiedFlagProvider
        {
            string TaxCaseGuid { get; set; }
            byte[] CertificateAsBlob { get; set; }
            string Pin { get; set; }
        }
    }
}
