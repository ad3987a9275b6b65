// Stand-in for Hmg.Core.Persistence.SqlQuery: an entity query made of where-terms, each a field
// compared with a value. The terms are joined with AND; the values go to SQL as parameters.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Hmg.Core.Persistence.SqlQuery
{
    public enum CompareOperator
    {
        Equal
    }

    public class EntityQuery
    {
        public WherePhrase WherePhrase { get; } = new WherePhrase();
    }

    public class WherePhrase
    {
        public TermCollection Terms { get; } = new TermCollection();
    }

    public class TermCollection
    {
        internal readonly List<Tuple<IFieldInfo, CompareOperator, object>> Items = new List<Tuple<IFieldInfo, CompareOperator, object>>();

        public void AddCompare(IFieldInfo field, CompareOperator compareOperator, object value)
        {
            Items.Add(Tuple.Create(field, compareOperator, value));
        }

        /// <summary>The SQL after WHERE, with @w0, @w1 … for the values in order.</summary>
        internal string ToSql()
        {
            return string.Join(" AND ", Items.Select((t, i) => string.Format("\"{0}\" = @w{1}", t.Item1.Name, i)));
        }
    }
}
