using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using MongoDB.Driver.Linq;

namespace Melnoren.Apis.Services.Mongo.Definitions;

/// <summary>
/// A pipeline stage rendered by a delegate, for stages the driver's builders cannot express,
/// such as $lookup with both localField/foreignField and a sub-pipeline.
/// </summary>
public class MelnorenDelegatedPipelineStageDefinition<TInput, TOutput> : PipelineStageDefinition<TInput, TOutput>
{
    private readonly string _operatorName;
    private readonly Func<IBsonSerializer<TInput>, IBsonSerializerRegistry, LinqProvider, RenderedPipelineStageDefinition<TOutput>> _renderer;

    public MelnorenDelegatedPipelineStageDefinition(string operatorName,
        Func<IBsonSerializer<TInput>, IBsonSerializerRegistry, LinqProvider, RenderedPipelineStageDefinition<TOutput>> renderer)
    {
        _operatorName = operatorName;
        _renderer = renderer;
    }

    public override string OperatorName => _operatorName;

    public override RenderedPipelineStageDefinition<TOutput> Render(RenderArgs<TInput> args)
    {
        return _renderer(args.DocumentSerializer, args.SerializerRegistry, args.LinqProvider);
    }
}
