// Stand-in for Hmg.Core.Persistence: the ambient context and transaction scopes and the entity
// and query accessors, on the context of the innermost EntityContextScope (see Runtime.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Hmg.Core.Persistence.Runtime;
using Hmg.Core.Persistence.SqlQuery;

namespace Hmg.Core.Persistence
{
    /// <summary>Makes a context the current one of this thread until disposed.</summary>
    public sealed class EntityContextScope : IDisposable
    {
        [ThreadStatic]
        private static Stack<IEntityContext> _scopes;

        private bool _disposed;

        public EntityContextScope(IEntityContext context)
        {
            (_scopes ?? (_scopes = new Stack<IEntityContext>())).Push(context);
        }

        internal static EntityContext Current
        {
            get
            {
                var context = _scopes != null && _scopes.Count > 0 ? _scopes.Peek() as EntityContext : null;
                if (context == null)
                {
                    throw new InvalidOperationException("No entity context scope is open.");
                }
                return context;
            }
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                _scopes.Pop();
                _disposed = true;
            }
        }
    }

    /// <summary>
    /// Complete writes the entities made with New and those deleted in the current context, in one
    /// database transaction; disposed without Complete, they are dropped.
    /// </summary>
    public sealed class EntityTransactionScope : IDisposable
    {
        private readonly EntityContext _context = EntityContextScope.Current;
        private bool _completed;

        public void Complete()
        {
            _context.Flush();
            _completed = true;
        }

        public void Dispose()
        {
            if (!_completed)
            {
                _context.Discard();
            }
        }
    }

    public class EntityAccessor<T> where T : class
    {
        public IList<T> LoadEntities()
        {
            return Load(null);
        }

        public bool TryLoadEntity(EntityQuery query, out T entity)
        {
            entity = Load(query.WherePhrase.Terms).FirstOrDefault();
            return entity != null;
        }

        /// <summary>A new entity, inserted when the transaction scope completes.</summary>
        public T New()
        {
            var context = EntityContextScope.Current;
            var data = EntityData.Create(typeof(T));
            context.AddPending(context.Table(typeof(T)), data, true);
            return Make(context, data);
        }

        /// <summary>Deletes the entity's row (by the table's key) when the transaction scope completes.</summary>
        public void Delete(T entity)
        {
            var context = EntityContextScope.Current;
            context.AddPending(context.Table(typeof(T)), (EntityData)((IEntityDataHandler)entity).Data, false);
        }

        private List<T> Load(TermCollection terms)
        {
            var context = EntityContextScope.Current;
            var sql = string.Format("SELECT * FROM \"{0}\"", context.Table(typeof(T)).Name);
            var parameters = new List<KeyValuePair<string, object>>();
            if (terms != null && terms.Items.Count > 0)
            {
                sql += " WHERE " + terms.ToSql();
                parameters.AddRange(terms.Items.Select((t, i) => new KeyValuePair<string, object>("@w" + i, t.Item3)));
            }
            return context.Query(sql, parameters, reader =>
            {
                var data = EntityData.Create(typeof(T));
                data.Fill(reader);
                return Make(context, data);
            });
        }

        private static T Make(EntityContext context, EntityData data)
        {
            var entity = (T)Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { context }, null);
            ((IEntityDataHandler)entity).Data = data;
            return entity;
        }
    }

    /// <summary>Runs a named select of the context document; each row becomes one T.</summary>
    public class QueryEntityAccessor<T> where T : class
    {
        public T LoadEntity(ISqlParameterCollection parameters, ISelectInfo select)
        {
            return LoadEntities(parameters, select).FirstOrDefault();
        }

        public IList<T> LoadEntities(ISqlParameterCollection parameters, ISelectInfo select)
        {
            var context = EntityContextScope.Current;
            return context.Query(context.Select(select), parameters.Select(p => new KeyValuePair<string, object>("@" + p.Parameter.Name, p.Value)), reader =>
            {
                var data = EntityData.Create(typeof(T));
                data.Fill(reader);
                var entity = (T)Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { context }, null);
                ((IQueryEntityDataHandler)entity).Data = data;
                return entity;
            });
        }
    }
}
