/*
 * Category adds no members of its own to BaseEntity.
 */
using Melnoren.Apis.Entities;

namespace Melnoren.Example.Entities;

public class Category : BaseEntity
{
}
