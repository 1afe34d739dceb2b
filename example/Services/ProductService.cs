/*
 * Stores products in MongoDB and builds ProductView results by adding the referenced category to
 * the base view pipeline.
 */
using Melnoren.Apis.Services.Abstractions;
using Melnoren.Apis.Services.Mongo;
using Melnoren.Example.Entities;
using MongoDB.Driver;

namespace Melnoren.Example.Services;

public interface IProductService : IBaseService<Product, ProductView>
{
}

public class ProductService(IServiceProvider provider) : MongoService<Product, ProductView>(provider), IProductService
{
    /// <summary>
    /// Views carry the category the product names.
    /// </summary>
    protected override IAggregateFluent<ProductView> ConvertToViewAggreagate(IAggregateFluent<Product> mappings)
    {
        // Include is applied on top of the base pipeline, so the base stages still run first.
        return base.ConvertToViewAggreagate(mappings).Include(x => x.Category);
    }
}
