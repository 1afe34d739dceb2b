/*
 * Builds the EF Core model by scanning every loaded assembly for subclasses of OracleBaseEntity
 * and mapping each one to a table. EntityConfigurationFactory yields one tuple per type. The tuple
 * holds the table name, taken from [Table] or else the class name, and whether any public property
 * carries [Key]. OnModelCreating registers keyed types normally and all others as keyless.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Reflection;
using Melnoren.Apis.Services.Oracle.Entities;
using Microsoft.EntityFrameworkCore;

namespace Melnoren.Apis.Services.Oracle
{
    public class OracleDbContext(DbContextOptions<OracleDbContext> options) : DbContext(options)
    {
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            EntityConfigurationFactory entityConfigurationFactory = new EntityConfigurationFactory();
            foreach (var entityInfo in entityConfigurationFactory.GetEntityTypes())
            {
                var tableName = entityInfo.TableName;
                var entityType = entityInfo.EntityType;
                var hasKey = entityInfo.HasKey;
                if (hasKey)
                {
                    modelBuilder.Entity(entityType).ToTable(tableName);
                }
                else
                {
                    // Keyless entities can be queried, but EF Core does not track them, so
                    // SaveChanges cannot insert, update or delete them.
                    modelBuilder.Entity(entityType).ToTable(tableName).HasNoKey();
                }
            }
        }
    }

    public class EntityConfigurationFactory
    {
        public IEnumerable<(string TableName, Type EntityType, bool HasKey)> GetEntityTypes()
        {
            // Lấy tất cả các assembly đã được tải trong ứng dụng
            var allTypes = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => a.GetTypes())
                .Where(t => typeof(OracleBaseEntity).IsAssignableFrom(t) && t != typeof(OracleBaseEntity));
            foreach (var type in allTypes)
            {
                // For example, a class Customer marked [Table("CUSTOMERS")] maps to CUSTOMERS,
                // while an unmarked Customer maps to Customer.
                var tableName = type.GetCustomAttribute<TableAttribute>()?.Name ?? type.Name;
                var hasKeyAttribute = HasKeyAttribute(type);
                yield return (tableName, type, hasKeyAttribute);
            }
        }

        private bool HasKeyAttribute(Type entityType)
        {
            return entityType.GetProperties().Any(prop => Attribute.IsDefined(prop, typeof(KeyAttribute)));
        }
    }
}
