namespace Melnoren.Apis;

using AutoMapper;

using Melnoren.Apis.Documents.Swagger;
using Melnoren.Apis.Https;
using Melnoren.Apis.Logs;
using Melnoren.Apis.Logs.Filters;
using Melnoren.Apis.Logs.Middlewares;
using Melnoren.Apis.Logs.Options;
using Melnoren.Apis.Messages;
using Melnoren.Apis.Persistences.Elasticsearch;
using Melnoren.Apis.Persistences.OpenSearch;
using Melnoren.Apis.Persistences.Redis;
using Melnoren.Apis.Persistences.Typesense;
using Melnoren.Apis.Securities.Keycloak;
using Melnoren.Apis.Serializations.Bson;
using Melnoren.Apis.Serializations.Json;
using Melnoren.Apis.Services;
using Melnoren.Apis.Services.Mongo;
using Melnoren.Apis.Services.Oracle.OracleExtensions;
using Melnoren.Apis.Services.SqlServer.SqlServerExtensions;
using Melnoren.Apis.Storages.S3;
using Melnoren.Commons;

using Elastic.Apm.NetCoreAll;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.StaticFiles;

using Newtonsoft.Json.Converters;

using System.Reflection;
using System.Text;
using System.Net;
using System.IO.Compression;
using FluentValidation;
using FluentValidation.AspNetCore;
using Microsoft.Extensions.Configuration;
using HealthChecks.UI.Client;

/// <summary>
/// Startup glue shared by every service: one call on the builder registers everything, one call on
/// the built app wires the request pipeline in a fixed order.
/// </summary>
public static class MelnorenApisExtensions
{
    /// <summary>
    /// Runs once, before the first UseMelnoren call, so legacy code-page encodings and UTF-8
    /// console output are set for the whole process.
    /// </summary>
    static MelnorenApisExtensions()
    {
        // Setting console encodings can throw when no console is attached; that failure is
        // swallowed so startup goes on.
        try
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Console.OutputEncoding = Encoding.UTF8;
            Console.InputEncoding = Encoding.UTF8;
        }
        catch { }
    }

    /// <summary>
    /// Hàm khai báo kết nối lên các máy chủ
    /// </summary>
    /// <param name="builder">Loại khởi tạo</param>
    public static void UseMelnoren(this WebApplicationBuilder builder)
    {
        // Process-wide setting: it affects only clients that go through ServicePointManager, not
        // every HttpClient.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        builder.WebHost.ConfigureAppConfiguration((context, config) =>
        {
            config.UseMelnoren();
        });

        /// Khai báo Log
        builder.Logging
            .ClearProviders()
            .AddColorConsoleLogger();

        /// Đăng ký CORS
        builder.WebHost.ConfigureServices((context, services) =>
        {
            services.AddHttpContextAccessor();
            services.AddCors(options => options.AddPolicy("*", policy =>
            {
                policy.AllowAnyOrigin()
                    .AllowAnyMethod()
                    .AllowAnyHeader()
                    .WithExposedHeaders("Content-Disposition");
            }));

            /// Đăng ký HttpClient
            services.AddHttpClient();

            /// Đăng ký HealthCheck
            services.AddHealthChecks();

            /// Đăng ký AutoMapper
            services.AddAutoMapper(Assembly.GetEntryAssembly());

            /// Đăng ký Bson DataType
            services.UseMelnorenBson();

            /// Đăng ký Json DataType
            services.UseMelnorenJson();

            /// Đăng ký Log
            services.AddMelnorenLogs(context);

            /// Đăng ký dịch vụ Http
            services.AddMelnorenHttps(context);

            /// Đăng ký Swagger
            services.AddMelnorenSwagger(context);

            /// Đăng ký dịch vụ Mongo có hay không có Transaction
            services.UseMelnorenMongo(context);

            /// Đăng ký Sql Server
            services.UseSqlServer(context);

            // Đăng ký Oracle
            services.UseOracle(context);

            /// Đăng ký Application Service
            services.AddMelnorenServices();

            /// Đăng ký S3
            services.AddMelnorenS3(context);

            /// Đăng ký Minio
            services.AddMelnorenMinio(context);

            /// Đăng ký Redis
            services.AddMelnorenRedis(context);

            /// Đăng ký Typesense
            services.AddMelnorenTypesense(context);

            /// Đăng ký Elasticsearch
            services.AddMelnorenElasticsearch(context);

            /// Đăng ký OpenSearch
            services.AddMelnorenOpenSearch(context);

            /// Đăng ký Kafka định dạng BSON
            services.AddMelnorenMessageKafka(context);

            /// Đăng ký Rabbit định dạng JSON
            services.AddMelnorenMessageRabbit(context);

            /// Đăng ký Redis định dạng JSON
            services.AddMelnorenMessageRedis(context);

            /// Đăng ký Producer để gửi Message theo format cấu hình
            services.AddMelnorenProducers();

            /// Đăng ký Keycloak
            services.AddMelnorenKeycloak(context);

            services.AddEndpointsApiExplorer();
            // The three filters run in the order added; the exception filter is registered first.
            services.AddControllers(options =>
            {
                options.UseMelnorenJson();

                options.Filters.Add<MelnorenExceptionFilterAttribute>(); /// Lưu Log lỗi trả ra
                options.Filters.Add<MelnorenRequestFilterAttribute>(); /// Lưu Log request
                options.Filters.Add<MelnorenResponseFilterAttribute>(); /// Lưu Log response
            })
                .AddNewtonsoftJson(options => /// Hỗ trợ ViewModel
                {
                    options.UseMelnorenJson();

                    options.SerializerSettings.Converters.Add(new StringEnumConverter());
                })
                .AddFluentValidation(options =>
                {
                    // Validators are found only in the entry assembly, so validators defined in
                    // referenced libraries are not picked up.
                    options.RegisterValidatorsFromAssembly(
                        Assembly.GetEntryAssembly(),
                        default, ServiceLifetime.Scoped);
                }) ///Valid Requests Model
                .ConfigureApiBehaviorOptions(options =>
                {
                    // Every model-state failure returns the same fixed body with code 400.00, and
                    // no per-field errors are included.
                    options.InvalidModelStateResponseFactory = c =>
                    new BadRequestObjectResult(new 
                    {
                        Code = "400.00",
                        Message = "Dữ liệu không hợp lệ. Vui lòng kiểm tra lại"
                    });
                })
                .AddXmlSerializerFormatters()
                .AddXmlDataContractSerializerFormatters();

            /// Cơ chế nén dữ liệu trả ra
            services.AddResponseCompression(options => options.Providers.Add<GzipCompressionProvider>());

            /// Khai báo cơ chế nén dữ liệu trả ra là nhanh nhất
            services.Configure<GzipCompressionProviderOptions>((GzipCompressionProviderOptions options) => {
                options.Level = CompressionLevel.Fastest;
            });

            // No policies are added here; endpoints rely on attributes and on any schemes
            // registered by AddMelnorenKeycloak.
            services.AddAuthorization();

        });
    }

    /// <summary>
    /// Hàm khai báo sử dụng các service đã kết nối
    /// </summary>
    /// <param name="app">Loại ứng dụng</param>
    public static void UseMelnoren(this WebApplication app)
    {
        /// Sử dụng Swagger
        app.UseMelnorenSwagger();

        /// Sử dụng Cors
        app.UseCors("*");

        /// Sử dụng cơ chế tự nén dữ liệu trả ra
        app.UseResponseCompression();

        /// Sử dụng các cầu hình của Nginx hoặc các thiết bị proxy chuyển tiếp lại
        app.UseForwardedHeaders(new ForwardedHeadersOptions
        {
            ForwardedHeaders =
                ForwardedHeaders.XForwardedFor |
                ForwardedHeaders.XForwardedProto
        });

        /// Sử dụng File tĩnh
        app.UseStaticFiles(new StaticFileOptions
        {
            OnPrepareResponse = handler =>
            {
                handler.Context.Response.Headers.Add("Access-Control-Allow-Origin", "*");
            }
        });

        /// Sử dụng security authentication
        app.UseAuthentication();

        /// Ghi nhớ stream được sử dụng để có thể dùng nhiều lần
        app.Use(async (context, next) =>
        {
            // Added before routing and the endpoints, so every request, controllers' included,
            // reaches the filters with a body that can be rewound and read again.
            context.Request.EnableBuffering();

            await next();
        });

        /// Sử dụng định tuyến
        app.UseRouting();

        // Placed after routing, so the middleware sees the matched endpoint and its NoLog marker.
        if (app.Services.GetRequiredService<LogsOptions>().Controller)
            app.UseMiddleware<RequestResponseLoggingMiddleware>();

        /// Sử dụng security authorization
        app.UseAuthorization();

        /// Sử dụng Controller
        app.UseEndpoints(configure => configure.MapControllers());

        /// Sử dụng Health check
        app.UseHealthChecks("/health", new HealthCheckOptions
        {
            Predicate = _ => true,
            ResponseWriter = UIResponseWriter.WriteHealthCheckUIResponse
        });

        // Elastic APM is attached only when an ElasticApm section exists, so services without it
        // start with no APM.
        if(app.Configuration.GetSection("ElasticApm").Exists())
            app.UseAllElasticApm(app.Configuration);
    }
}
