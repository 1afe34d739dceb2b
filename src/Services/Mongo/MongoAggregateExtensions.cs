/*
 * Extension methods that append a MongoDB $lookup stage for a property marked with
 * ReferenceForAttribute, either to a fluent aggregation or to a pipeline definition. Each public
 * method reads the attribute's collection and field names and lets the caller shape the foreign
 * pipeline through a callback. It then passes everything to CreateLookupPipeline, which renders
 * the stage lazily when the driver renders the pipeline. Include variants join a single referenced
 * document: they limit the foreign pipeline to one result and unwind the joined array into a plain
 * field. Includes variants join collections and leave the joined array intact, and a property
 * without the attribute leaves the input unchanged.
 */
using Melnoren.Apis.Services.Attributes;
using Melnoren.Apis.Services.Mongo.Definitions;
using Melnoren.Commons;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace Melnoren.Apis.Services.Mongo
{
    public static class MongoAggregateExtensions
    {
        /// <summary>
        /// Builds a $lookup stage that is rendered only when the driver renders the whole pipeline,
        /// so the serializer and registry in effect at that point are used. The stage combines
        /// localField/foreignField matching with a sub-pipeline run against the foreign collection,
        /// and its output is deserialized with the registry's serializer for TOutput.
        /// </summary>
        private static PipelineStageDefinition<TInput, TOutput> CreateLookupPipeline<TInput, TOutput, TProperty>(string collection, string localField, string foreignField, string @as, PipelineDefinition<TProperty, TProperty> definition = default, bool single = true)
        {
            var options = new AggregateLookupOptions<TProperty, TProperty>();

            return new MelnorenDelegatedPipelineStageDefinition<TInput, TOutput>(
            "$lookup",
            (inputSerializer, registry, linqProvider) =>
            {
                // The foreign pipeline is rendered with the incoming serializer when that
                // serializer already handles TProperty, otherwise with the registry's serializer
                // for TProperty.
                IBsonSerializer<TProperty> foreignSerializer = options.ForeignSerializer ?? inputSerializer as IBsonSerializer<TProperty> ?? registry.GetSerializer<TProperty>();

                // With single set, a $limit of 1 is appended so each parent gets at most one
                // joined document; for example, a callback that adds a $match renders as [$match,
                // $limit: 1].
                if (definition is not null && single)
                    definition = definition.Limit<TProperty, TProperty>(1);

                // A null definition yields an empty array, so the pipeline key is always present
                // in the rendered stage.
                BsonArray pipelineArray = definition == null ? new() : new(definition
                    .Render(foreignSerializer, registry, linqProvider).Documents);

                return new(
                    "$lookup",
                    new BsonDocument("$lookup", new BsonDocument
                    {
                        { "from", collection },
                        { "localField", localField },
                        { "foreignField", foreignField },
                        { "as", @as },
                        { "pipeline", pipelineArray }
                    }),
                    registry.GetSerializer<TOutput>());
            });
        }

        #region Aggregate
        /// <summary>
        /// Joins the one document referenced by the property. The callback receives an empty
        /// pipeline over TProperty and may add stages, such as a $match or $sort, that keep the
        /// TProperty shape.
        /// </summary>
        public static IAggregateFluent<TView> Include<TView, TProperty>
            (this IAggregateFluent<TView> aggregate, Expression<Func<TView, TProperty>> property, Func<PipelineDefinition<TProperty, TProperty>, PipelineDefinition<TProperty, TProperty>> action = default, bool single = true, bool preserve = true)
        {
            var propertyInfo = property.GetPropertyInfo();

            // Without ReferenceForAttribute there is no collection or field mapping, so the
            // aggregation is returned unchanged and no join happens.
            if (propertyInfo?.GetCustomAttribute<ReferenceForAttribute>() is not ReferenceForAttribute attribute)
                return aggregate;

            PipelineDefinition<TProperty, TProperty> definition = new EmptyPipelineDefinition<TProperty>();

            if (action is not null)
                definition = action.Invoke(definition);

            // PreserveNullAndEmptyArrays keeps parents whose lookup found nothing; with preserve
            // false, the unwind drops those parents from the results.
            var options = new AggregateUnwindOptions<BsonDocument> { PreserveNullAndEmptyArrays = preserve };

            var lookupPipeline = CreateLookupPipeline<TView, TView, TProperty>(attribute.Collection, attribute.Local, attribute.Foreign, attribute.As, definition, single);

            // Unwind turns the one-element array from the lookup into a single embedded document
            // under the attribute's As field. Unwind yields BsonDocument, so As<TView> re-types
            // the result back to the view type.
            return aggregate
                .AppendStage(lookupPipeline)
                .Unwind(attribute.As, options)
                .As<TView>();
        }

        /// <summary>
        /// Overload for callbacks whose pipeline ends in BsonDocument, such as a projection that
        /// reshapes the referenced document. The callback is required here, which lets overload
        /// resolution tell this overload apart from the defaulted one above.
        /// </summary>
        public static IAggregateFluent<TView> Include<TView, TProperty>
            (this IAggregateFluent<TView> aggregate, Expression<Func<TView, TProperty>> property, Func<PipelineDefinition<TProperty, TProperty>, PipelineDefinition<TProperty, BsonDocument>> action, bool single = true, bool preserve = true)
        {
            var propertyInfo = property.GetPropertyInfo();

            if (propertyInfo?.GetCustomAttribute<ReferenceForAttribute>() is not ReferenceForAttribute attribute)
                return aggregate;

            PipelineDefinition<TProperty, TProperty> definition = new EmptyPipelineDefinition<TProperty>();

            if (action is not null)
                definition = action.Invoke(definition).As<TProperty, BsonDocument, TProperty>();

            var options = new AggregateUnwindOptions<BsonDocument> { PreserveNullAndEmptyArrays = preserve };

            var lookupPipeline = CreateLookupPipeline<TView, TView, TProperty>(attribute.Collection, attribute.Local, attribute.Foreign, attribute.As, definition, single);

            return aggregate
                .AppendStage(lookupPipeline)
                .Unwind(attribute.As, options)
                .As<TView>();
        }
        #endregion

        #region Pipeline

        /// <summary>
        /// Performs the same single-document join as the fluent Include, but appends it to a
        /// PipelineDefinition so it can be composed before any aggregation runs.
        /// </summary>
        public static PipelineDefinition<TView, TView> Include<TView, TProperty>
            (this PipelineDefinition<TView, TView> definition, Expression<Func<TView, TProperty>> property, Func<PipelineDefinition<TProperty, TProperty>, PipelineDefinition<TProperty, TProperty>> action = default, bool single = true, bool preserve = true)
        {
            var propertyInfo = property.GetPropertyInfo();

            if (propertyInfo?.GetCustomAttribute<ReferenceForAttribute>() is not ReferenceForAttribute attribute)
                return definition;

            PipelineDefinition<TProperty, TProperty> foreignDefinition = new EmptyPipelineDefinition<TProperty>();

            if (action is not null)
                foreignDefinition = action.Invoke(foreignDefinition);

            var options = new AggregateUnwindOptions<BsonDocument> { PreserveNullAndEmptyArrays = preserve };

            var lookupPipeline = CreateLookupPipeline<TView, TView, TProperty>(attribute.Collection, attribute.Local, attribute.Foreign, attribute.As, foreignDefinition, single);

            // As<TView, BsonDocument, TView> restores the view output type after the unwind.
            return definition
                .AppendStage(lookupPipeline)
                .Unwind(attribute.As, options)
                .As<TView, BsonDocument, TView>();
        }

        /// <summary>
        /// Pipeline counterpart of the BsonDocument-callback overload; the callback's result is
        /// re-typed to TProperty before the stage is built.
        /// </summary>
        public static PipelineDefinition<TView, TView> Include<TView, TProperty>
            (this PipelineDefinition<TView, TView> definition, Expression<Func<TView, TProperty>> property, Func<PipelineDefinition<TProperty, TProperty>, PipelineDefinition<TProperty, BsonDocument>> action, bool single = true, bool preserve = true)
        {
            var propertyInfo = property.GetPropertyInfo();

            if (propertyInfo?.GetCustomAttribute<ReferenceForAttribute>() is not ReferenceForAttribute attribute)
                return definition;

            PipelineDefinition<TProperty, TProperty> foreignDefinition = new EmptyPipelineDefinition<TProperty>();

            if (action is not null)
                foreignDefinition = action.Invoke(foreignDefinition).As<TProperty, BsonDocument, TProperty>();

            var options = new AggregateUnwindOptions<BsonDocument> { PreserveNullAndEmptyArrays = preserve };

            var lookupPipeline = CreateLookupPipeline<TView, TView, TProperty>(attribute.Collection, attribute.Local, attribute.Foreign, attribute.As, foreignDefinition, single);

            return definition
                .AppendStage(lookupPipeline)
                .Unwind(attribute.As, options)
                .As<TView, BsonDocument, TView>();
        }
        #endregion
        #region Aggregate Enum
        /// <summary>
        /// Joins every matching document for a collection property. Single is passed as false, so
        /// no $limit is added, and there is no unwind, so the As field holds the whole joined
        /// array, which is empty when nothing matches.
        /// </summary>
        public static IAggregateFluent<TView> Includes<TView, TProperty>
            (this IAggregateFluent<TView> aggregate, Expression<Func<TView, IEnumerable<TProperty>>> property, Func<PipelineDefinition<TProperty, TProperty>, PipelineDefinition<TProperty, TProperty>> action = default)
        {
            var propertyInfo = property.GetPropertyInfo();

            if (propertyInfo?.GetCustomAttribute<ReferenceForAttribute>() is not ReferenceForAttribute attribute)
                return aggregate;

            PipelineDefinition<TProperty, TProperty> definition = new EmptyPipelineDefinition<TProperty>();

            if (action is not null)
                definition = action.Invoke(definition);

            var lookupPipeline = CreateLookupPipeline<TView, TView, TProperty>(attribute.Collection, attribute.Local, attribute.Foreign, attribute.As, definition, false);

            return aggregate
                .AppendStage(lookupPipeline)
                .As<TView>();
        }

        /// <summary>
        /// Collection join with a callback ending in BsonDocument, whose result is re-typed to
        /// TProperty as in the single-document overloads.
        /// </summary>
        public static IAggregateFluent<TView> Includes<TView, TProperty>
            (this IAggregateFluent<TView> aggregate, Expression<Func<TView, IEnumerable<TProperty>>> property, Func<PipelineDefinition<TProperty, TProperty>, PipelineDefinition<TProperty, BsonDocument>> action)
        {
            var propertyInfo = property.GetPropertyInfo();

            if (propertyInfo?.GetCustomAttribute<ReferenceForAttribute>() is not ReferenceForAttribute attribute)
                return aggregate;

            PipelineDefinition<TProperty, TProperty> definition = new EmptyPipelineDefinition<TProperty>();

            if (action is not null)
                definition = action.Invoke(definition).As<TProperty, BsonDocument, TProperty>();

            var lookupPipeline = CreateLookupPipeline<TView, TView, TProperty>(attribute.Collection, attribute.Local, attribute.Foreign, attribute.As, definition, false);

            return aggregate
                .AppendStage(lookupPipeline)
                .As<TView>();
        }
        #endregion
        #region Pipelines Enums
        /// <summary>
        /// Pipeline form of the collection join. The stage is appended as is, because without an
        /// unwind the output type stays TView.
        /// </summary>
        public static PipelineDefinition<TView, TView> Includes<TView, TProperty>
            (this PipelineDefinition<TView, TView> definition, Expression<Func<TView, IEnumerable<TProperty>>> property, Func<PipelineDefinition<TProperty, TProperty>, PipelineDefinition<TProperty, TProperty>> action = default)
        {
            var propertyInfo = property.GetPropertyInfo();

            if (propertyInfo?.GetCustomAttribute<ReferenceForAttribute>() is not ReferenceForAttribute attribute)
                return definition;

            PipelineDefinition<TProperty, TProperty> foreignDefinition = new EmptyPipelineDefinition<TProperty>();

            if (action is not null)
                foreignDefinition = action.Invoke(foreignDefinition);

            var lookupPipeline = CreateLookupPipeline<TView, TView, TProperty>(attribute.Collection, attribute.Local, attribute.Foreign, attribute.As, foreignDefinition, false);

            return definition
                .AppendStage(lookupPipeline);
        }

        /// <summary>
        /// Pipeline form of the collection join for callbacks whose pipeline ends in BsonDocument.
        /// </summary>
        public static PipelineDefinition<TView, TView> Includes<TView, TProperty>
            (this PipelineDefinition<TView, TView> definition, Expression<Func<TView, IEnumerable<TProperty>>> property, Func<PipelineDefinition<TProperty, TProperty>, PipelineDefinition<TProperty, BsonDocument>> action)
        {
            var propertyInfo = property.GetPropertyInfo();

            if (propertyInfo?.GetCustomAttribute<ReferenceForAttribute>() is not ReferenceForAttribute attribute)
                return definition;

            PipelineDefinition<TProperty, TProperty> foreignDefinition = new EmptyPipelineDefinition<TProperty>();

            if (action is not null)
                foreignDefinition = action.Invoke(foreignDefinition).As<TProperty, BsonDocument, TProperty>();

            var lookupPipeline = CreateLookupPipeline<TView, TView, TProperty>(attribute.Collection, attribute.Local, attribute.Foreign, attribute.As, foreignDefinition, false);

            return definition
                .AppendStage(lookupPipeline);
        }
        #endregion
    }
}
