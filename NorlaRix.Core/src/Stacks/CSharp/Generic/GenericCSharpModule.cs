/*
 * Supplies the fallback C# module. It adds dependency-based surface evidence at high confidence
 * from a fixed table of package ids, plus name vocabularies that the detector reads through its
 * static Module* projections. Because Matches always returns true, Contribute runs for every .NET
 * repo, after the specialised modules in array order, and writes into the same SurfaceAccumulator
 * they filled. It keeps the default empty DispatchedMarkers, so it adds nothing to the report's
 * dispatch set. Its entry-point, markup and reference vocabularies stay at the interface's None
 * defaults.
 */
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.CSharp.Generic;

internal sealed class GenericCSharpModule : ICSharpModule {
	/// <summary>
	/// Each entry pairs a lowercase package id with the surface it implies and a display label.
	/// Entries with ProjectSurface.None add only a label, and the four CLI entries add a surface
	/// with a null label. Several ids share one label: both IdentityServer packages map to
	/// "IdentityServer", and both Redis packages map to "Redis". StackSignal.EvalDeps decides how
	/// an id is compared with the manifest, not this table.
	/// </summary>
	private static readonly DepSignal[] Signals = [
		new("refit", ProjectSurface.ApiClient, "Refit"),
		new("restsharp", ProjectSurface.ApiClient, "RestSharp"),
		new("flurl.http", ProjectSurface.ApiClient, "Flurl"),
		new("stackexchange.redis", ProjectSurface.Cache, "Redis"),
		new("microsoft.extensions.caching.stackexchangeredis", ProjectSurface.Cache, "Redis"),
		new("enyim.memcached", ProjectSurface.Cache, "Memcached"),
		new("confluent.kafka", ProjectSurface.MessageQueue, "Kafka"),
		new("rabbitmq.client", ProjectSurface.MessageQueue, "RabbitMQ"),
		new("masstransit", ProjectSurface.MessageQueue, "MassTransit"),
		new("azure.messaging.servicebus", ProjectSurface.MessageQueue, "Azure Service Bus"),
		new("awssdk.sqs", ProjectSurface.MessageQueue, "Amazon SQS"),
		new("nats.client", ProjectSurface.MessageQueue, "NATS"),
		new("awssdk.s3", ProjectSurface.ObjectStorage, "Amazon S3"),
		new("azure.storage.blobs", ProjectSurface.ObjectStorage, "Azure Blob"),
		new("google.cloud.storage", ProjectSurface.ObjectStorage, "GCS"),
		new("minio", ProjectSurface.ObjectStorage, "MinIO"),
		new("microsoft.aspnetcore.authentication.jwtbearer", ProjectSurface.Auth, "JWT"),
		new("microsoft.aspnetcore.identity", ProjectSurface.Auth, "ASP.NET Identity"),
		new("duende.identityserver", ProjectSurface.Auth, "IdentityServer"),
		new("identityserver4", ProjectSurface.Auth, "IdentityServer"),
		new("microsoft.identity.web", ProjectSurface.Auth, "Microsoft Identity"),
		new("hangfire", ProjectSurface.Jobs, "Hangfire"),
		new("quartz", ProjectSurface.Jobs, "Quartz"),
		new("coravel", ProjectSurface.Jobs, "Coravel"),
		new("system.commandline", ProjectSurface.Cli, null),
		new("spectre.console.cli", ProjectSurface.Cli, null),
		new("commandlineparser", ProjectSurface.Cli, null),
		new("cocona", ProjectSurface.Cli, null),
		new("communitytoolkit.mvvm", ProjectSurface.None, "CommunityToolkit.Mvvm"),
		new("reactiveui", ProjectSurface.None, "ReactiveUI"),
		new("prism.core", ProjectSurface.None, "Prism"),
		new("mahapps.metro", ProjectSurface.DesktopUi, "MahApps"),
		new("materialdesignthemes", ProjectSurface.DesktopUi, "Material Design"),
		new("avaloniaedit", ProjectSurface.None, "AvaloniaEdit"),
		new("microsoft.extensions.dependencyinjection", ProjectSurface.None, "MS DI"),
		new("autofac", ProjectSurface.None, "Autofac"),
		new("scrutor", ProjectSurface.None, "Scrutor"),
		new("microsoft.codeanalysis", ProjectSurface.None, "Roslyn"),
		new("serilog", ProjectSurface.None, "Serilog"),
		new("nlog", ProjectSurface.None, "NLog"),
		new("log4net", ProjectSurface.None, "log4net"),
		new("newtonsoft.json", ProjectSurface.None, "Newtonsoft.Json"),
		new("protobuf-net", ProjectSurface.None, "protobuf-net"),
		new("messagepack", ProjectSurface.None, "MessagePack"),
		new("xunit", ProjectSurface.None, "xUnit"),
		new("nunit", ProjectSurface.None, "NUnit"),
		new("mstest", ProjectSurface.None, "MSTest"),
		new("moq", ProjectSurface.None, "Moq"),
		new("nsubstitute", ProjectSurface.None, "NSubstitute"),
		new("fluentassertions", ProjectSurface.None, "FluentAssertions"),
		new("automapper", ProjectSurface.None, "AutoMapper"),
		new("mapster", ProjectSurface.None, "Mapster"),
		new("fluentvalidation", ProjectSurface.None, "FluentValidation"),
		new("mediatr", ProjectSurface.None, "MediatR"),
		new("polly", ProjectSurface.None, "Polly"),
	];

	/// <summary>
	/// Returning true unconditionally is what makes this the fallback: every C# context reaches
	/// Contribute, whatever the specialised modules decided before it.
	/// </summary>
	public bool Matches(CSharpContext ctx) => true;

	/// <summary>
	/// Checks the manifest text on the context against the whole Signals table and records hits in
	/// r.Surfaces. Detect later folds config into that accumulator and turns it into the report's
	/// frameworks, surfaces, evidence and technologies.
	/// </summary>
	public void Contribute(CSharpContext ctx, CSharpModuleResult r) =>
		StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals, Confidence.High);

	/// <summary>
	/// Names of Object members, disposal methods and LINQ or collection-conversion methods, treated
	/// as known BCL methods. The single static module instance builds this collection once, and
	/// CSharpStackDetector.ModuleStdlib exposes it as one collection per module.
	/// </summary>
	public IReadOnlyCollection<string> StdlibMethods { get; } = [
		"ToString", "Equals", "GetHashCode", "CompareTo", "Clone", "MemberwiseClone", "Deconstruct",
		"Finalize", "GetEnumerator", "Dispose", "DisposeAsync",
		"Select", "SelectMany", "Where", "First", "FirstOrDefault", "Single", "SingleOrDefault",
		"Last", "LastOrDefault", "Any", "All", "Aggregate", "OrderBy", "OrderByDescending", "ThenBy",
		"ThenByDescending", "GroupBy", "Skip", "Take", "TakeWhile", "SkipWhile", "Distinct", "Reverse",
		"Cast", "OfType", "Zip", "ElementAt", "ToList", "ToArray", "ToDictionary", "ToHashSet", "ToLookup",
		"AsEnumerable", "AsQueryable", "AsSpan"];

	/// <summary>
	/// Names of counting, collection-mutation, parsing and string, console or stream I/O, and
	/// logging calls. Per the interface contract, these count against a pivot on top of the
	/// substrate's room verbs. ModuleNonPivots reads them.
	/// </summary>
	public IReadOnlyCollection<string> NonPivotMethods { get; } = [
		"Count", "Sum", "Min", "Max", "Average",
		"Add", "AddRange", "Remove", "RemoveAt", "RemoveAll", "Insert", "Clear", "TryAdd", "TryGetValue",
		"GetValueOrDefault", "ContainsKey", "ContainsValue", "IndexOf", "CopyTo", "Enqueue", "Dequeue",
		"Push", "Pop", "Peek", "Contains",
		"Concat", "Append", "Prepend",
		"Parse", "TryParse", "Format", "Join", "Split", "Substring", "Trim", "TrimStart", "TrimEnd", "Replace",
		"StartsWith", "EndsWith", "PadLeft", "PadRight", "ToLower", "ToUpper", "ToLowerInvariant", "ToUpperInvariant",
		"Write", "WriteLine", "Read", "ReadLine", "Flush",
		"Log", "LogInformation", "LogError", "LogWarning", "LogDebug", "LogTrace", "LogCritical",
		"Error", "Warning", "Information", "Debug", "Trace",
		"Get", "GetString", "Default",
	];

	/// <summary>
	/// Type names grouped by infrastructure category and read through ModuleSeams. Most groups list
	/// client or helper types, but JobBases lists base types and JobAnnotations lists an
	/// attribute-style name. The concrete ConnectionMultiplexer sits under DbTypes, while
	/// IConnectionMultiplexer sits under CacheTypes.
	/// </summary>
	public InfraSeams Seams { get; } = new() {
		DbTypes = ["SqlConnection", "NpgsqlConnection", "NpgsqlDataSource", "MySqlConnection", "MySqlConnector",
		           "SqliteConnection", "SQLiteConnection", "OracleConnection", "DbConnection", "IDbConnection",
		           "MongoClient", "IMongoClient", "IMongoDatabase", "ConnectionMultiplexer"],
		ExternalApiTypes = ["HttpClient", "IHttpClientFactory", "RestClient", "FlurlClient", "IFlurlClient", "WebClient"],
		QueueTypes = ["IProducer", "IConsumer", "ProducerBuilder", "ConsumerBuilder", "IConnection", "IModel",
		              "ConnectionFactory", "ServiceBusClient", "ServiceBusSender", "ServiceBusProcessor",
		              "IAmazonSQS", "AmazonSQSClient", "IBus", "IPublishEndpoint", "ISendEndpointProvider"],
		CacheTypes = ["IConnectionMultiplexer", "IDistributedCache", "IMemcachedClient"],
		StorageTypes = ["IAmazonS3", "AmazonS3Client", "BlobServiceClient", "BlobContainerClient", "BlobClient",
		                "GetObjectRequest", "PutObjectRequest"],
		AuthTypes = ["JwtSecurityTokenHandler", "IAuthenticationService", "ITokenService"],
		JobTypes = ["IBackgroundJobClient", "BackgroundJobClient", "RecurringJob", "IRecurringJobManager"],
		JobBases = ["BackgroundService", "IHostedService"],
		JobAnnotations = ["Recurring"],
	};
}
