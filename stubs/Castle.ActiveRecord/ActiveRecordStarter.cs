// Stand-in for Castle ActiveRecord's start-up: builds NHibernate's configuration and hbm.xml mappings from the attributes.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using Castle.ActiveRecord.Framework;
using Castle.ActiveRecord.Framework.Config;
using NHibernate;
using NHibernate.Engine;
using NHibernate.Type;
using Configuration = NHibernate.Cfg.Configuration;

namespace Castle.ActiveRecord
{
    public static class ActiveRecordStarter
    {
        static readonly object sync = new object();
        static readonly List<Assembly> assemblies = new List<Assembly>();
        static IConfigurationSource source;
        static ISessionFactory factory;

        public static void Initialize(Assembly assembly, IConfigurationSource source)
        {
            lock (sync)
            {
                ActiveRecordStarter.source = source;
                if (!assemblies.Contains(assembly)) assemblies.Add(assembly);
                factory = Build();
            }
        }

        internal static ISessionFactory GetFactory(Type type)
        {
            lock (sync)
            {
                // Here the first use of a class, or of one from a new assembly, initializes from
                // the activerecord config section, whereas Castle throws when an ActiveRecord
                // class is used before ActiveRecordStarter.Initialize.
                if (factory == null || !assemblies.Contains(type.Assembly)) Initialize(type.Assembly, source ?? ActiveRecordSectionHandler.Instance);
                return factory;
            }
        }

        static ISessionFactory Build()
        {
            var cfg = new Configuration();
            cfg.SetProperty(NHibernate.Cfg.Environment.Hbm2ddlKeyWords, "none");
            foreach (var p in source.Properties) cfg.SetProperty(p.Key, p.Value);
            foreach (var type in assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsDefined(typeof(ActiveRecordAttribute), false)))
                cfg.AddXmlString(Mapping(type));
            return cfg.BuildSessionFactory();
        }

        static string Mapping(Type type)
        {
            XNamespace ns = "urn:nhibernate-mapping-2.2";
            var cls = new XElement(ns + "class", new XAttribute("name", type.AssemblyQualifiedName), new XAttribute("lazy", "false"),
                new XAttribute("table", type.GetCustomAttribute<ActiveRecordAttribute>().Table ?? type.Name));
            foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var pk = p.GetCustomAttribute<PrimaryKeyAttribute>();
                var prop = p.GetCustomAttribute<PropertyAttribute>();
                if (pk != null)
                    cls.AddFirst(new XElement(ns + "id", new XAttribute("name", p.Name), new XAttribute("column", pk.Column ?? p.Name),
                        new XElement(ns + "generator", new XAttribute("class", pk.Generator.ToString().ToLowerInvariant()))));
                else if (prop != null)
                    cls.Add(new XElement(ns + "property", new XAttribute("name", p.Name), new XAttribute("column", prop.Column ?? p.Name),
                        p.PropertyType == typeof(bool) || p.PropertyType == typeof(bool?) ? new XAttribute("type", typeof(SmallintBooleanType).AssemblyQualifiedName) : null));
            }
            return new XElement(ns + "hibernate-mapping", cls).ToString();
        }
    }

    // bit columns are smallint in the database: bools are sent as 0/1, so that comparisons work too
    class SmallintBooleanType : BooleanType
    {
        public override void Set(DbCommand cmd, object value, int index, ISessionImplementor session)
        {
            var parameter = cmd.Parameters[index];
            parameter.DbType = DbType.Int16;
            parameter.Value = (short)((bool)value ? 1 : 0);
        }
    }
}

namespace Castle.ActiveRecord.Framework
{
    public interface IConfigurationSource
    {
        IDictionary<string, string> Properties { get; }
    }
}

namespace Castle.ActiveRecord.Framework.Config
{
    // Reads <activerecord><config><add key="..." value="..."/></config></activerecord>: NHibernate's settings.
    public class ActiveRecordSectionHandler : IConfigurationSectionHandler, IConfigurationSource
    {
        public IDictionary<string, string> Properties { get; } = new Dictionary<string, string>();

        public static IConfigurationSource Instance
        {
            get
            {
                var section = ConfigurationManager.GetSection("activerecord") as IConfigurationSource;
                if (section == null) throw new ConfigurationErrorsException("The configuration section 'activerecord' is missing.");
                return section;
            }
        }

        public object Create(object parent, object configContext, XmlNode section)
        {
            var handler = new ActiveRecordSectionHandler();
            foreach (XmlElement add in section.SelectNodes("config/add"))
                handler.Properties[add.GetAttribute("key")] = add.GetAttribute("value");
            return handler;
        }
    }
}
