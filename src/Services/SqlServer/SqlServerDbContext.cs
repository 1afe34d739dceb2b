/*
 * Builds the EF Core model by reflection. EntityConfigurationFactory scans every assembly loaded
 * in the current app domain for types assignable to SqlServerBaseEntity, and OnModelCreating maps
 * each of them to a table. Types with no [Key] property are mapped as keyless, and EF never tracks
 * keyless entities for updates.
 */
using Melnoren.Apis.Services.SqlServer.Entities;

using Microsoft.EntityFrameworkCore;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Reflection;

namespace Melnoren.Apis.Services.SqlServer
{
    public class SqlServerDbContext : DbContext
    {

        public SqlServerDbContext(DbContextOptions<SqlServerDbContext> options) : base(options) { }
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            foreach (var entityInfo in EntityConfigurationFactory.GetEntityTypes())
            {
                var tableName = entityInfo.TableName;
                var entityType = entityInfo.EntityType;

                // Keyed entities rely on EF finding the [Key] property by convention, so no HasKey
                // call is made.
                if (entityInfo.HasKey)
                {
                    modelBuilder.Entity(entityType)
                                .ToTable(tableName);
                }
                else
                {
                    modelBuilder.Entity(entityType)
                                .ToTable(tableName)
                                .HasNoKey();
                }
            }
        }
    }

    public static class EntityConfigurationFactory
    {
        /// <summary>
        /// The results are produced lazily, so the assembly scan runs again each time the sequence
        /// is enumerated.
        /// </summary>
        public static IEnumerable<(string TableName, Type EntityType, bool HasKey)> GetEntityTypes()
        {
            Assembly[] allAssemblies = AppDomain.CurrentDomain.GetAssemblies();
            var parentType = typeof(SqlServerBaseEntity);
            var derivedClasses = allAssemblies
                        .SelectMany(a => a.GetTypes())
                        .Where(t => parentType.IsAssignableFrom(t) && t != parentType);

            foreach (Type entityType in derivedClasses)
            {
                // For example, a class Invoice marked [Table("invoices")] maps to "invoices", and
                // an unmarked Invoice maps to "Invoice".
                string tableName = entityType.GetCustomAttribute<TableAttribute>()?.Name ?? entityType.Name;
                bool hasKeyAttribute = HasKeyAttribute(entityType);
                yield return (tableName, entityType, hasKeyAttribute);
            }
        }

        private static bool HasKeyAttribute(Type entityType)
        {
            // GetProperties() without flags sees only public properties, so [Key] on a non-public
            // property leaves the type keyless.
            return entityType.GetProperties().Any(prop => Attribute.IsDefined(prop, typeof(KeyAttribute)));
        }
    }
}
