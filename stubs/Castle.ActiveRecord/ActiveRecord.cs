// Stand-in for Castle ActiveRecord: mapping attributes and ActiveRecordBase<T>, handing on to NHibernate.
using System;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;

namespace Castle.ActiveRecord
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ActiveRecordAttribute : Attribute
    {
        public ActiveRecordAttribute(string table = null) { Table = table; }
        public string Table { get; set; }
    }

    /// <summary>
    /// Only three generators exist here, while Castle's PrimaryKeyType has more, such as Sequence,
    /// HiLo, Guid and Increment.
    /// </summary>
    public enum PrimaryKeyType { Identity, Native, Assigned }

    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute : Attribute
    {
        public PrimaryKeyAttribute(PrimaryKeyType generator = PrimaryKeyType.Native, string column = null) { Generator = generator; Column = column; }
        public PrimaryKeyType Generator { get; set; }
        public string Column { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class PropertyAttribute : Attribute
    {
        public PropertyAttribute(string column = null) { Column = column; }
        public string Column { get; set; }
    }

    public class ActiveRecordBase<T> where T : class
    {
        static ISession Open() { return ActiveRecordStarter.GetFactory(typeof(T)).OpenSession(); }

        void Execute(Action<ISession> action)
        {
            using (var session = Open()) { action(session); session.Flush(); }
        }

        /// <summary>
        /// Each call here opens a fresh session and flushes it at once, whereas Castle uses the
        /// session of an active SessionScope.
        /// </summary>
        public virtual void Create() { Execute(s => s.Save(this)); }
        public virtual void Update() { Execute(s => s.Update(this)); }
        public virtual void Save() { Execute(s => s.SaveOrUpdate(this)); }
        public virtual void Delete() { Execute(s => s.Delete(this)); }

        public static T TryFind(object id)
        {
            using (var session = Open())
            {
                var idType = session.SessionFactory.GetClassMetadata(typeof(T)).IdentifierType.ReturnedClass;
                if (id != null && !idType.IsInstanceOfType(id)) id = Convert.ChangeType(id, idType);
                return session.Get<T>(id);
            }
        }

        public static T[] FindAll(params ICriterion[] criteria)
        {
            return Query(0, criteria);
        }

        public static T FindFirst(params ICriterion[] criteria)
        {
            return Query(1, criteria).FirstOrDefault();
        }

        static T[] Query(int max, params ICriterion[] criteria)
        {
            using (var session = Open())
            {
                var c = session.CreateCriteria(typeof(T));
                foreach (var one in criteria ?? new ICriterion[0]) c.Add(one);
                if (max > 0) c.SetMaxResults(max);
                return c.List<T>().ToArray();
            }
        }
    }
}

namespace Castle.ActiveRecord.Queries
{
    // Namespace only: the code imports it but uses none of its queries.
    static class QueriesNamespace { }
}
