// Stand-in for the persistence framework Hmg.Core.Persistence (the same library 015 names
// Valvavel.Core.Persistence): the contracts the generated entity classes implement and the field,
// parameter and select infos they declare. The work is done on SQLite (see Runtime.cs).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Hmg.Core.Persistence
{
    /// <summary>A database of entities, made from a context document (see IContextManager).</summary>
    public interface IEntityContext : IDisposable
    {
        IDatabaseProvider GetProviderInstance(string providerName);
    }

    /// <summary>The provider settings of a context, e.g. the SQLite file and its password.</summary>
    public interface IDatabaseProvider
    {
        string this[DatabaseParameter parameter] { get; set; }
    }

    public enum DatabaseParameter
    {
        DataSource,
        Password
    }

    public interface IEntity
    {
        IEntityContext Context { get; }
        Dictionary<IRelationInfo, IRelatedEntityCollection> RelatedEntitiesCache { get; }
    }

    public interface IEntityHandle
    {
    }

    public interface IEntityHandleProvider
    {
        IEntityHandle Handle { get; }
    }

    public interface IEntityData
    {
    }

    public interface IModifiedFlagProvider
    {
    }

    public interface IEntityDataHandler
    {
        IEntityData Data { get; set; }
    }

    public interface IQueryEntity
    {
        IEntityContext Context { get; }
    }

    public interface IQueryEntityData
    {
    }

    public interface IQueryEntityDataHandler
    {
        IQueryEntityData Data { get; set; }
    }

    public interface IRelationInfo
    {
    }

    public interface IRelatedEntityCollection
    {
    }

    /// <summary>A field of an entity; its name is the column name.</summary>
    public interface IFieldInfo
    {
        Type EntityType { get; }
        string Name { get; }
    }

    public class FieldInfo : IFieldInfo
    {
        public FieldInfo(Type entityType, string name)
        {
            EntityType = entityType;
            Name = name;
        }

        public Type EntityType { get; }
        public string Name { get; }
    }

    /// <summary>A parameter of a named select; written @Name in its SQL.</summary>
    public interface IParameterInfo
    {
        string Name { get; }
    }

    public class ParameterInfo : IParameterInfo
    {
        public ParameterInfo(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>A select of the context document, by its name.</summary>
    public interface ISelectInfo
    {
        string Name { get; }
    }

    public class SelectInfo : ISelectInfo
    {
        public SelectInfo(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class SqlParameter
    {
        public SqlParameter(IParameterInfo parameter, object value)
        {
            Parameter = parameter;
            Value = value;
        }

        public IParameterInfo Parameter { get; }
        public object Value { get; }
    }

    public interface ISqlParameterCollection : IEnumerable<SqlParameter>
    {
        void Add(SqlParameter parameter);
    }

    public class SqlParameterCollection : ISqlParameterCollection
    {
        private readonly List<SqlParameter> _parameters = new List<SqlParameter>();

        public void Add(SqlParameter parameter) => _parameters.Add(parameter);

        public IEnumerator<SqlParameter> GetEnumerator() => _parameters.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
