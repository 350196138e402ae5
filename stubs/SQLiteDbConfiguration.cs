// Stand-in for the program's database server: the EF6 set-up that makes the contexts use SQLite
// (System.Data.SQLite 2.0.4 with System.Data.SQLite.EF6 1.0.115.5) in place of that server.
// Not part of the licence library's own code; see README.md, "stubs/".
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.SQLite;
using System.Data.SQLite.EF6;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;

namespace Stubs.Sqlite
{
    /// <summary>
    /// Found by EF6 because it sits in the assembly of the contexts: registers SQLite under the
    /// connection string's provider name, and no database initializer (the schema is Schema.sql).
    /// </summary>
    public class SQLiteDbConfiguration : DbConfiguration
    {
        private const string ProviderName = "System.Data.SQLite";

        public SQLiteDbConfiguration()
        {
            SetProviderFactory(ProviderName, SQLiteFactory.Instance);
            SetProviderServices(ProviderName, new SQLiteProviderServicesGlue());
            SetDatabaseInitializer<Mivolix.PrintAdmin.Licence.Internal.Entity.LicenceDbContext>(null);
            SetDatabaseInitializer<Mivolix.PrintAdmin.User.Internal.Entity.UserDbContext>(null);
        }
    }

    /// <summary>
    /// Hands every call to the EF6 provider's own services, but builds the provider manifest
    /// itself: the EF6 provider's manifest constructor calls an internal method of
    /// System.Data.SQLite that version 2.0.4 no longer has.
    /// </summary>
    internal class SQLiteProviderServicesGlue : DbProviderServices
    {
        private static readonly DbProviderServices Inner =
            (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices));

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            return Inner.CreateCommandDefinition(providerManifest, commandTree);
        }

        protected override string GetDbProviderManifestToken(DbConnection connection)
        {
            return Inner.GetProviderManifestToken(connection);
        }

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            Type manifestType = typeof(SQLiteProviderFactory).Assembly.GetType("System.Data.SQLite.EF6.SQLiteProviderManifest", true);
            object manifest = RuntimeHelpers.GetUninitializedObject(manifestType);
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

            var reader = (XmlReader)manifestType.GetMethod("GetProviderManifest", flags).Invoke(null, null);
            typeof(DbXmlEnabledProviderManifest)
                .GetConstructor(flags, null, new[] { typeof(XmlReader) }, null)
                .Invoke(manifest, new object[] { reader });

            var builder = new DbConnectionStringBuilder { ConnectionString = manifestToken ?? string.Empty };
            var options = new SortedList<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string key in builder.Keys)
            {
                options[key] = Convert.ToString(builder[key]);
            }
            manifestType.GetMethod("SetFromOptions", flags).Invoke(manifest, new object[] { options });
            return (DbProviderManifest)manifest;
        }
    }
}
