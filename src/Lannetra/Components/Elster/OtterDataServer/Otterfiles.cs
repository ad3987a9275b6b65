using Hmg.Core.Persistence;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
#pragma warning disable 1591
namespace Lannetra.Components.Elster.OtterDataServer
{
    [GeneratedCode("Tallatix EntityDesigner", "3.0")]
    public sealed class OtterfilesBlobForTaxCaseGuidAndFileNameWithExtension : IQueryEntity, IQueryEntityDataHandler
    {
        public sealed class Fields
        {
            private Fields() { }
            public static IFieldInfo FileAsBlob { get { return _fileAsBlob; } }
            public static IEnumerable<IFieldInfo> All { get { return _all; } }
            private static IFieldInfo _fileAsBlob = new FieldInfo(typeof(OtterfilesBlobForTaxCaseGuidAndFileNameWithExtension), "Otterfiles");
            private static IFieldInfo[] _all = new IFieldInfo[] { _fileAsBlob };
        }

        public sealed class Parameters
        {
            private Parameters() { }
            public static IParameterInfo TAXCASEGUID { get { return _tAXCASEGUID; } }
            public static IParameterInfo FILENAMEWITHEXTENSION { get { return _fILENAMEWITHEXTENSION; } }
            private static IParameterInfo _tAXCASEGUID = new ParameterInfo("TAXCASEGUID");
            private static IParameterInfo _fILENAMEWITHEXTENSION = new ParameterInfo("FILENAMEWITHEXTENSION");
        }

        public sealed class Selects
        {
            private Selects() { }
            public static ISelectInfo OtterfilesBlobForTaxCaseGuidAndFileNameWithExtension { get { return _otterfilesBlobForTaxCaseGuidAndFileNameWithExtension; } }
            private static ISelectInfo _otterfilesBlobForTaxCaseGuidAndFileNameWithExtension = new SelectInfo("OtterfilesBlobForTaxCaseGuidAndFileNameWithExtension");
        }

        public interface IData : IQueryEntityData
        {
            byte[] FileAsBlob { get; }
        }

        private OtterfilesBlobForTaxCaseGuidAndFileNameWithExtension() : this(null) { }
        private OtterfilesBlobForTaxCaseGuidAndFileNameWithExtension(IEntityContext context) { _context = context; }

        IQueryEntityData IQueryEntityDataHandler.Data { get { return _data; } set { _data = (IData)value; } }

        IEntityContext IQueryEntity.Context { get { return _context; } }
        public byte[] FileAsBlob { get { return _data.FileAsBlob; } }
        public static OtterfilesBlobForTaxCaseGuidAndFileNameWithExtension LoadEntityOtterfilesCountForTaxCaseGuid(string tAXCASEGUID, string fILENAMEWITHEXTENSION)
        {
            ISqlParameterCollection _parameters = new SqlParameterCollection();
            _parameters.Add(new SqlParameter(Parameters.TAXCASEGUID, tAXCASEGUID));
            _parameters.Add(new SqlParameter(Parameters.FILENAMEWITHEXTENSION, fILENAMEWITHEXTENSION));
            var _accessor = new QueryEntityAccessor<OtterfilesBlobForTaxCaseGuidAndFileNameWithExtension>();
            return _accessor.LoadEntity(_parameters, Selects.OtterfilesBlobForTaxCaseGuidAndFileNameWithExtension);
        }
        private IData _data;
        private IEntityContext _context;
    }
}
#pragma warning restore 1591

#pragma warning disable 1591
namespace Lannetra.Components.Elster.OtterDataServer
{
    [GeneratedCode("Tallatix EntityDesigner", "3.0")]
    public sealed class OtterfilesCount : IQueryEntity, IQueryEntityDataHandler
    {
        public sealed class Fields
        {
            private Fields() { }
            public static IFieldInfo Otterfiles { get { return _otterfiles; } }
            public static IEnumerable<IFieldInfo> All { get { return _all; } }
            private static IFieldInfo _otterfiles = new FieldInfo(typeof(OtterfilesCount), "Otterfiles");
            private static IFieldInfo[] _all = new IFieldInfo[] { _otterfiles };
        }

        public sealed class Parameters
        {
            private Parameters() { }
        }

        public sealed class Selects
        {
            private Selects() { }
            public static ISelectInfo OtterfilesCount { get { return _otterfilesCount; } }
            private static ISelectInfo _otterfilesCount = new SelectInfo("OtterfilesCount");
        }

        public interface IData : IQueryEntityData
        {
            Int32 Otterfiles { get; }
        }

        private OtterfilesCount() : this(null) { }
        private OtterfilesCount(IEntityContext context) { _context = context; }

        IQueryEntityData IQueryEntityDataHandler.Data { get { return _data; } set { _data = (IData)value; } }

        IEntityContext IQueryEntity.Context { get { return _context; } }
        public Int32 Otterfiles { get { return _data.Otterfiles; } }
        public static OtterfilesCount LoadEntityOtterfilesCount()
        {
            ISqlParameterCollection _parameters = new SqlParameterCollection();
            var _accessor = new QueryEntityAccessor<OtterfilesCount>();
            return _accessor.LoadEntity(_parameters, Selects.OtterfilesCount);
        }
        private IData _data;
        private IEntityContext _context;
    }
}
#pragma warning restore 1591

#pragma warning disable 1591
namespace Lannetra.Components.Elster.OtterDataServer
{
    [GeneratedCode("Tallatix EntityDesigner", "3.0")]
    public sealed class OtterfilesCountForTaxCaseGuid : IQueryEntity, IQueryEntityDataHandler
    {
        public sealed class Fields
        {
            private Fields() { }
            public static IFieldInfo Otterfiles { get { return _otterfiles; } }
            public static IEnumerable<IFieldInfo> All { get { return _all; } }
            private static IFieldInfo _otterfiles = new FieldInfo(typeof(OtterfilesCountForTaxCaseGuid), "Otterfiles");
            private static IFieldInfo[] _all = new IFieldInfo[] { _otterfiles };
        }

        public sealed class Parameters
        {
            private Parameters() { }
            public static IParameterInfo TAXCASEGUID { get { return _tAXCASEGUID; } }
            private static IParameterInfo _tAXCASEGUID = new ParameterInfo("TAXCASEGUID");
        }

        public sealed class Selects
        {
            private Selects() { }
            public static ISelectInfo OtterfilesCountForTaxCaseGuid { get { return _OtterfilesCountForTaxCaseGuid; } }
            private static ISelectInfo _OtterfilesCountForTaxCaseGuid = new SelectInfo("OtterfilesCountForTaxCaseGuid");
        }

        public interface IData : IQueryEntityData
        {
            Int32 Otterfiles { get; }
        }

        private OtterfilesCountForTaxCaseGuid() : this(null) { }
        private OtterfilesCountForTaxCaseGuid(IEntityContext context) { _context = context; }

        IQueryEntityData IQueryEntityDataHandler.Data { get { return _data; } set { _data = (IData)value; } }

        IEntityContext IQueryEntity.Context { get { return _context; } }
        public Int32 Otterfiles { get { return _data.Otterfiles; } }
        public static OtterfilesCountForTaxCaseGuid LoadEntityOtterfilesCountForTaxCaseGuid(string tAXCASEGUID)
        {
            ISqlParameterCollection _parameters = new SqlParameterCollection();
            _parameters.Add(new SqlParameter(Parameters.TAXCASEGUID, tAXCASEGUID));
            var _accessor = new QueryEntityAccessor<OtterfilesCountForTaxCaseGuid>();
            return _accessor.LoadEntity(_parameters, Selects.OtterfilesCountForTaxCaseGuid);
        }
        public static IList<OtterfilesCountForTaxCaseGuid> LoadEntitiesOtterfilesCountForTaxCaseGuid(string tAXCASEGUID)
        {
            ISqlParameterCollection _parameters = new SqlParameterCollection();
            _parameters.Add(new SqlParameter(Parameters.TAXCASEGUID, tAXCASEGUID));
            var _accessor = new QueryEntityAccessor<OtterfilesCountForTaxCaseGuid>();
            return _accessor.LoadEntities(_parameters, Selects.OtterfilesCountForTaxCaseGuid);
        }
        private IData _data;
        private IEntityContext _context;
    }
}
#pragma warning restore 1591
