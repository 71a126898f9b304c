using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Scala.Spark;

/// <summary>
/// Apache Spark / Flink — big-data frameworks. No HTTP surface; the "entry points" are the job
/// drivers and the streaming pipelines. Seams: reader/writer types build the data lineage,
/// stream sources are the ingest sidecars, and stream ops are the pipeline stages.
/// </summary>
internal sealed class SparkModule : IScalaModule
{
    /// <summary>
    /// Flags combine: streaming artefacts mark both a queue and jobs surface.
    /// </summary>
    private static readonly DepSignal[] Signals =
    [
        new("spark-core", ProjectSurface.Database | ProjectSurface.Jobs, "Apache Spark"),
        new("spark-sql", ProjectSurface.Database | ProjectSurface.Jobs, "Apache Spark"),
        new("spark-streaming", ProjectSurface.MessageQueue | ProjectSurface.Jobs, "Spark Streaming"),
        new("spark-mllib", ProjectSurface.Jobs, "Spark MLlib"),
        new("delta-core", ProjectSurface.Database, "Delta Lake"),
        new("flink-scala", ProjectSurface.Jobs, "Apache Flink"),
        new("flink-streaming", ProjectSurface.MessageQueue | ProjectSurface.Jobs, "Apache Flink"),
        new("hadoop-client", ProjectSurface.ObjectStorage, "Hadoop"),
        new("aws-java-sdk-s3", ProjectSurface.ObjectStorage, "Amazon S3"),
    ];

    /// <summary>
    /// Type names only; the module reads no call sites, so these seams are all it adds beyond
    /// dependency signals.
    /// </summary>
    public InfraSeams Seams { get; } = new()
    {
        DbTypes = ["SparkSession", "SQLContext", "HiveContext", "DataFrameReader", "DataFrameWriter"],
        JobTypes = ["SparkContext", "StreamingContext", "StreamExecutionEnvironment"],
        QueueTypes = ["KafkaSource", "KafkaSink", "FlinkKafkaConsumer", "FlinkKafkaProducer"],
        StorageTypes = ["FileSystem", "HadoopFileSystem"],
    };

    /// <summary>
    /// "flink-" with the dash avoids matching other names that merely contain "flink".
    /// </summary>
    public bool Matches(ScalaContext ctx)
        => ctx.Manifest.Contains("spark-core", StringComparison.OrdinalIgnoreCase)
           || ctx.Manifest.Contains("spark-sql", StringComparison.OrdinalIgnoreCase)
           || ctx.Manifest.Contains("flink-", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// No Deep check is needed because nothing here reads source.
    /// </summary>
    public void Contribute(ScalaContext ctx, ScalaModuleResult r)
        => StackSignal.EvalDeps(r.Surfaces, ctx.Manifest, Signals);
}
