// Stand-in for Hmg.Core.Persistence.Runtime: the kernel, the contexts made from a context
// document, and the runtime implementations of the generated IData interfaces.
//
// Context document (an embedded resource of the caller):
//   <EntityContexts>
//     <EntityContext Name="…" Provider="SQLite">
//       <Table Name="…" Entity="full name of the entity class" Key="key column">column definitions</Table>
//       <Select Name="…">SQL with @PARAMETER names</Select>
//     </EntityContext>
//   </EntityContexts>
// The provider works on the SQLite file named by DatabaseParameter.DataSource and creates a table
// that is missing from the column definitions. The password is kept but not applied: Debian's
// libsqlite3 has no cipher, so the file is plain SQLite.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Xml;
using Mono.Data.Sqlite;

namespace Hmg.Core.Persistence.Runtime
{
    public sealed class PersistenceKernel
    {
        private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>
        {
            { typeof(IContextManager), new ContextManager() }
        };

        public static PersistenceKernel Instance { get; } = new PersistenceKernel();

        public T GetService<T>()
        {
            object service;
            if (!_services.TryGetValue(typeof(T), out service))
            {
                throw new InvalidOperationException("No persistence service " + typeof(T).Name);
            }
            return (T)service;
        }
    }

    public interface IContextManager
    {
        /// <summary>One context per EntityContext element of the document, by its name.</summary>
        IDictionary<string, IEntityContext> CreateDetachedEntityContexts(XmlDocument contextDocument);
    }

    public interface IEntityManagerFactory
    {
        IEntityManager<T> GetManager<T>(IEntityContext context);
    }

    public interface IEntityManager<T>
    {
    }

    internal sealed class ContextManager : IContextManager
    {
        public IDictionary<string, IEntityContext> CreateDetachedEntityContexts(XmlDocument contextDocument)
        {
            var contexts = new Dictionary<string, IEntityContext>();
            foreach (XmlElement element in contextDocument.DocumentElement.SelectNodes("EntityContext"))
            {
                var context = new EntityContext(element);
                contexts.Add(context.Name, context);
            }
            return contexts;
        }
    }

    internal sealed class TableMapping
    {
        public string Name;
        public string Key;
        public string Columns;
    }

    internal sealed class SqliteProvider : IDatabaseProvider
    {
        private readonly Dictionary<DatabaseParameter, string> _values = new Dictionary<DatabaseParameter, string>();

        public string this[DatabaseParameter parameter]
        {
            get { string value; return _values.TryGetValue(parameter, out value) ? value : null; }
            set { _values[parameter] = value; }
        }
    }

    /// <summary>
    /// A context: its tables, its named selects, its provider and the inserts and deletes waiting
    /// for the transaction scope to complete.
    /// </summary>
    internal sealed class EntityContext : IEntityContext
    {
        private readonly string _providerName;
        private readonly SqliteProvider _provider = new SqliteProvider();
        private readonly Dictionary<string, TableMapping> _tables = new Dictionary<string, TableMapping>();
        private readonly Dictionary<string, string> _selects = new Dictionary<string, string>();
        private readonly List<Tuple<TableMapping, EntityData, bool>> _pending = new List<Tuple<TableMapping, EntityData, bool>>();
        private string _createdIn;

        public EntityContext(XmlElement element)
        {
            Name = element.GetAttribute("Name");
            _providerName = element.GetAttribute("Provider");
            foreach (XmlElement table in element.SelectNodes("Table"))
            {
                _tables.Add(table.GetAttribute("Entity"), new TableMapping
                {
                    Name = table.GetAttribute("Name"),
                    Key = table.GetAttribute("Key"),
                    Columns = table.InnerText.Trim()
                });
            }
            foreach (XmlElement select in element.SelectNodes("Select"))
            {
                _selects.Add(select.GetAttribute("Name"), select.InnerText.Trim());
            }
        }

        public string Name { get; }

        public IDatabaseProvider GetProviderInstance(string providerName)
        {
            if (!string.Equals(providerName, _providerName, StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("The context " + Name + " has no provider " + providerName);
            }
            return _provider;
        }

        internal TableMapping Table(Type entityType)
        {
            TableMapping table;
            if (!_tables.TryGetValue(entityType.FullName, out table))
            {
                throw new InvalidOperationException("The context " + Name + " maps no table for " + entityType.FullName);
            }
            return table;
        }

        internal string Select(ISelectInfo select)
        {
            string sql;
            if (!_selects.TryGetValue(select.Name, out sql))
            {
                throw new InvalidOperationException("The context " + Name + " has no select " + select.Name);
            }
            return sql;
        }

        /// <summary>Opens the database file; tables it lacks are created first.</summary>
        internal SqliteConnection Open()
        {
            var dataSource = _provider[DatabaseParameter.DataSource];
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dataSource, Version = 3 }.ToString());
            connection.Open();
            if (_createdIn != dataSource)
            {
                foreach (var table in _tables.Values)
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = string.Format("CREATE TABLE IF NOT EXISTS \"{0}\" ({1})", table.Name, table.Columns);
                        command.ExecuteNonQuery();
                    }
                }
                _createdIn = dataSource;
            }
            return connection;
        }

        /// <summary>Runs a select and makes one object per row with the factory.</summary>
        internal List<T> Query<T>(string sql, IEnumerable<KeyValuePair<string, object>> parameters, Func<SqliteDataReader, T> create)
        {
            var result = new List<T>();
            using (var connection = Open())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                AddParameters(command, parameters);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(create(reader));
                    }
                }
            }
            return result;
        }

        internal void AddPending(TableMapping table, EntityData data, bool insert)
        {
            _pending.Add(Tuple.Create(table, data, insert));
        }

        /// <summary>Runs the waiting inserts and deletes in one database transaction.</summary>
        internal void Flush()
        {
            if (_pending.Count == 0)
            {
                return;
            }
            using (var connection = Open())
            using (var transaction = connection.BeginTransaction())
            {
                foreach (var item in _pending)
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        var table = item.Item1;
                        var data = item.Item2;
                        if (item.Item3)
                        {
                            var columns = data.Properties.Select(p => "\"" + p.Name + "\"");
                            var names = data.Properties.Select((p, i) => "@c" + i);
                            command.CommandText = string.Format("INSERT INTO \"{0}\" ({1}) VALUES ({2})", table.Name, string.Join(", ", columns), string.Join(", ", names));
                            AddParameters(command, data.Properties.Select((p, i) => new KeyValuePair<string, object>("@c" + i, p.GetValue(data))));
                        }
                        else
                        {
                            command.CommandText = string.Format("DELETE FROM \"{0}\" WHERE \"{1}\" = @key", table.Name, table.Key);
                            AddParameters(command, new[] { new KeyValuePair<string, object>("@key", data.Read(table.Key)) });
                        }
                        command.ExecuteNonQuery();
                    }
                }
                transaction.Commit();
            }
            _pending.Clear();
        }

        internal void Discard()
        {
            _pending.Clear();
        }

        private static void AddParameters(SqliteCommand command, IEnumerable<KeyValuePair<string, object>> parameters)
        {
            foreach (var parameter in parameters)
            {
                command.Parameters.Add(new SqliteParameter(parameter.Key, parameter.Value ?? DBNull.Value));
            }
        }

        public void Dispose()
        {
            _pending.Clear();
        }
    }

    /// <summary>
    /// The values of one entity or query row, by property name. A type made at run time derives
    /// from it and implements the entity's IData interface on top of these values.
    /// </summary>
    public abstract class EntityData : IEntityData, IQueryEntityData, IEntityHandle, IEntityHandleProvider, IModifiedFlagProvider
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal PropertyInfo[] Properties;

        public IEntityHandle Handle => this;

        protected T GetValue<T>(string name)
        {
            object value;
            return _values.TryGetValue(name, out value) && value != null ? (T)value : default(T);
        }

        protected void SetValue(string name, object value)
        {
            _values[name] = value;
        }

        internal object Read(string name)
        {
            object value;
            return _values.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>Takes the columns of the reader's current row that the IData interface has.</summary>
        internal void Fill(SqliteDataReader reader)
        {
            for (var i = 0; i < reader.FieldCount; i++)
            {
                var property = Properties.FirstOrDefault(p => string.Equals(p.Name, reader.GetName(i), StringComparison.OrdinalIgnoreCase));
                if (property != null)
                {
                    _values[property.Name] = Convert(reader.GetValue(i), property.PropertyType);
                }
            }
        }

        private static object Convert(object value, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null || value is DBNull)
            {
                return null;
            }
            if (type.IsInstanceOfType(value))
            {
                return value;
            }
            if (type == typeof(DateTime) && value is string)
            {
                return DateTime.Parse((string)value, CultureInfo.InvariantCulture);
            }
            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        private static readonly ModuleBuilder Module = AssemblyBuilder
            .DefineDynamicAssembly(new AssemblyName("Hmg.Core.Persistence.EntityData"), AssemblyBuilderAccess.Run)
            .DefineDynamicModule("EntityData");

        private static readonly Dictionary<Type, Type> Types = new Dictionary<Type, Type>();

        /// <summary>New empty values behind the IData interface nested in the entity type.</summary>
        internal static EntityData Create(Type entityType)
        {
            var dataInterface = entityType.GetNestedType("IData");
            Type type;
            lock (Types)
            {
                if (!Types.TryGetValue(dataInterface, out type))
                {
                    type = Build(dataInterface);
                    Types.Add(dataInterface, type);
                }
            }
            var data = (EntityData)Activator.CreateInstance(type);
            data.Properties = dataInterface.GetProperties();
            return data;
        }

        private static Type Build(Type dataInterface)
        {
            const MethodAttributes attributes = MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.Final | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.SpecialName;
            var getValue = typeof(EntityData).GetMethod("GetValue", BindingFlags.Instance | BindingFlags.NonPublic);
            var setValue = typeof(EntityData).GetMethod("SetValue", BindingFlags.Instance | BindingFlags.NonPublic);
            var builder = Module.DefineType(dataInterface.FullName.Replace('+', '.') + "Values", TypeAttributes.Public | TypeAttributes.Sealed, typeof(EntityData), new[] { dataInterface });
            foreach (var property in dataInterface.GetProperties())
            {
                var propertyBuilder = builder.DefineProperty(property.Name, PropertyAttributes.None, property.PropertyType, null);
                if (property.CanRead)
                {
                    var getter = builder.DefineMethod("get_" + property.Name, attributes, property.PropertyType, Type.EmptyTypes);
                    var il = getter.GetILGenerator();
                    il.Emit(OpCodes.Ldarg_0);
                    il.Emit(OpCodes.Ldstr, property.Name);
                    il.Emit(OpCodes.Call, getValue.MakeGenericMethod(property.PropertyType));
                    il.Emit(OpCodes.Ret);
                    propertyBuilder.SetGetMethod(getter);
                    builder.DefineMethodOverride(getter, property.GetGetMethod());
                }
                if (property.CanWrite)
                {
                    var setter = builder.DefineMethod("set_" + property.Name, attributes, null, new[] { property.PropertyType });
                    var il = setter.GetILGenerator();
                    il.Emit(OpCodes.Ldarg_0);
                    il.Emit(OpCodes.Ldstr, property.Name);
                    il.Emit(OpCodes.Ldarg_1);
                    if (property.PropertyType.IsValueType)
                    {
                        il.Emit(OpCodes.Box, property.PropertyType);
                    }
                    il.Emit(OpCodes.Call, setValue);
                    il.Emit(OpCodes.Ret);
                    propertyBuilder.SetSetMethod(setter);
                    builder.DefineMethodOverride(setter, property.GetSetMethod());
                }
            }
            return builder.CreateType();
        }
    }
}
