/*
 * Stores categories in MongoDB through MongoService; ICategoryService adds no members and gives
 * category storage its own injectable type.
 */
using Melnoren.Apis.Services.Abstractions;
using Melnoren.Apis.Services.Mongo;
using Melnoren.Example.Entities;

namespace Melnoren.Example.Services;

public interface ICategoryService : IBaseService<Category>
{
}

public class CategoryService(IServiceProvider provider) : MongoService<Category>(provider), ICategoryService
{
}
