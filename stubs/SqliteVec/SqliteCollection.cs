// Stand-in for the CommunityToolkit.VectorData.SqliteVec connector, which is not served: only the members the project calls.
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.VectorData;

namespace CommunityToolkit.VectorData.SqliteVec;

/// <summary>
/// A record collection kept in one SQLite table: the key, one column per data property and the
/// vector as a blob of floats. Search scores by cosine distance, best (smallest) first.
/// </summary>
public sealed class SqliteCollection<TKey, TRecord> : VectorStoreCollection<TKey, TRecord>
    where TKey : notnull
    where TRecord : class
{
    private readonly string _connectionString;
    private readonly VectorStoreKeyProperty _key;
    private readonly VectorStoreDataProperty[] _data;
    private readonly VectorStoreVectorProperty _vector;

    public SqliteCollection(string connectionString, string name, SqliteCollectionOptions? options = null)
    {
        _connectionString = connectionString;
        Name = name;
        // A definition in the options is required in this stub, which reads no attributes of
        // TRecord; the public connector can build the record model from the attributes on the
        // record type when no definition is given.
        var properties = options?.Definition?.Properties ?? throw new ArgumentException("A definition is required.", nameof(options));
        _key = properties.OfType<VectorStoreKeyProperty>().Single();
        _data = [.. properties.OfType<VectorStoreDataProperty>()];
        _vector = properties.OfType<VectorStoreVectorProperty>().Single();
    }

    public override string Name { get; }

    private string Table => $"\"{Name}\"";

    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        return connection;
    }

    private static SqliteCommand Command(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    public override async Task<bool> CollectionExistsAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = Command(connection, "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = $name", ("$name", Name));
        return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken)) > 0;
    }

    public override async Task EnsureCollectionExistsAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        var columns = string.Join(", ", _data.Select(p => $"\"{p.Name}\" {SqlType(p.Type)}"));
        await using (var create = Command(connection, $"CREATE TABLE IF NOT EXISTS {Table} (\"{_key.Name}\" {SqlType(_key.Type)} PRIMARY KEY, {columns}, \"{_vector.Name}\" BLOB NOT NULL)"))
            await create.ExecuteNonQueryAsync(cancellationToken);
        foreach (var indexed in _data.Where(p => p.IsIndexed))
        {
            await using var index = Command(connection, $"CREATE INDEX IF NOT EXISTS \"IX_{Name}_{indexed.Name}\" ON {Table} (\"{indexed.Name}\")");
            await index.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    public override async Task EnsureCollectionDeletedAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = Command(connection, $"DROP TABLE IF EXISTS {Table}");
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    public override async Task UpsertAsync(TRecord record, CancellationToken cancellationToken = default)
    {
        var vector = (ReadOnlyMemory<float>)Read(record, _vector.Name)!;
        if (vector.Length != _vector.Dimensions)
            throw new ArgumentException($"The vector has {vector.Length} dimensions, the collection {_vector.Dimensions}.", nameof(record));

        var names = new[] { _key.Name }.Concat(_data.Select(p => p.Name)).Append(_vector.Name).ToArray();
        var values = names.Take(names.Length - 1).Select(n => Read(record, n)).Append(MemoryMarshal.AsBytes(vector.Span).ToArray()).ToArray();
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = Command(connection,
            $"INSERT OR REPLACE INTO {Table} ({string.Join(", ", names.Select(n => $"\"{n}\""))}) VALUES ({string.Join(", ", names.Select((_, i) => $"$p{i}"))})",
            [.. values.Select((v, i) => ($"$p{i}", v))]);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    public override async Task<TRecord?> GetAsync(TKey key, RecordRetrievalOptions? options = null, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = Command(connection, $"SELECT * FROM {Table} WHERE \"{_key.Name}\" = $key", ("$key", key));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken) ? ToRecord(reader, options?.IncludeVectors == true).Record : null;
    }

    public override async Task DeleteAsync(IEnumerable<TKey> keys, CancellationToken cancellationToken = default)
    {
        object[] keyValues = [.. keys];
        if (keyValues.Length == 0)
            return;
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = Command(connection,
            $"DELETE FROM {Table} WHERE \"{_key.Name}\" IN ({string.Join(", ", keyValues.Select((_, i) => $"$k{i}"))})",
            [.. keyValues.Select((k, i) => ($"$k{i}", (object?)k))]);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// This stub reads every row that passes the filter and scores cosine distance in memory,
    /// ignoring whatever distance function the vector property names, whereas the public connector
    /// has SQLite compute distances through the sqlite-vec extension.
    /// </summary>
    public override async IAsyncEnumerable<VectorSearchResult<TRecord>> SearchAsync<TInput>(TInput searchValue, int top, VectorSearchOptions<TRecord>? options = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var query = searchValue switch
        {
            float[] array => array,
            ReadOnlyMemory<float> memory => memory.ToArray(),
            _ => throw new NotSupportedException($"Search by {typeof(TInput)} is not supported.")
        };

        var (where, parameters) = options?.Filter is null ? ("", []) : Translate(options.Filter);
        var scored = new List<(TRecord Record, double Distance)>();
        await using (var connection = await OpenAsync(cancellationToken))
        await using (var command = Command(connection, $"SELECT * FROM {Table}{where}", parameters))
        await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
        {
            while (await reader.ReadAsync(cancellationToken))
            {
                var (record, vector) = ToRecord(reader, options?.IncludeVectors == true);
                scored.Add((record, CosineDistance(query, vector)));
            }
        }

        foreach (var (record, distance) in scored.OrderBy(s => s.Distance).Skip(options?.Skip ?? 0).Take(top))
            yield return new VectorSearchResult<TRecord>(record, distance);
    }

    /// <summary>
    /// The filter shape the callers use: one property compared for equality with a value.
    /// </summary>
    private static (string Where, (string, object?)[] Parameters) Translate(Expression<Func<TRecord, bool>> filter)
    {
        // Only one equality between a record property and a value is translated; other filters the
        // public connector accepts, such as && or || combinations and other comparisons, throw
        // NotSupportedException here.
        if (filter.Body is not BinaryExpression { NodeType: ExpressionType.Equal } equal)
            throw new NotSupportedException($"Filter {filter} is not supported.");
        var (member, value) = equal.Left is MemberExpression { Expression: ParameterExpression } left
            ? (left, equal.Right)
            : ((MemberExpression)equal.Right, equal.Left);
        var operand = Expression.Lambda(Expression.Convert(value, typeof(object))).Compile().DynamicInvoke();
        return ($" WHERE \"{member.Member.Name}\" = $filter", [("$filter", operand)]);
    }

    private (TRecord Record, float[] Vector) ToRecord(SqliteDataReader reader, bool includeVectors)
    {
        var record = (TRecord)Activator.CreateInstance(typeof(TRecord))!;
        Write(record, _key.Name, reader[_key.Name]);
        foreach (var property in _data)
            Write(record, property.Name, reader[property.Name]);
        var vector = MemoryMarshal.Cast<byte, float>((byte[])reader[_vector.Name]).ToArray();
        if (includeVectors)
            Write(record, _vector.Name, vector);
        return (record, vector);
    }

    private static object? Read(TRecord record, string name)
    {
        var value = Property(name).GetValue(record);
        return value is float[] array ? new ReadOnlyMemory<float>(array) : value;
    }

    private static void Write(TRecord record, string name, object value)
    {
        var property = Property(name);
        var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        property.SetValue(record, value is DBNull ? null
            : type == typeof(ReadOnlyMemory<float>) ? new ReadOnlyMemory<float>((float[])value)
            : type.IsInstanceOfType(value) ? value : Convert.ChangeType(value, type));
    }

    private static PropertyInfo Property(string name) =>
        typeof(TRecord).GetProperty(name) ?? throw new InvalidOperationException($"{typeof(TRecord)} has no property {name}.");

    private static string SqlType(Type type) =>
        type == typeof(string) || type == typeof(Guid) ? "TEXT"
        : type == typeof(float) || type == typeof(double) ? "REAL"
        : "INTEGER";

    private static double CosineDistance(float[] a, float[] b)
    {
        double dot = 0, normA = 0, normB = 0;
        for (var i = 0; i < a.Length; i++)
        {
            dot += a[i] * b[i];
            normA += a[i] * a[i];
            normB += b[i] * b[i];
        }
        return normA == 0 || normB == 0 ? 1 : 1 - dot / Math.Sqrt(normA * normB);
    }

    /// <summary>
    /// Batch upsert throws NotSupportedException in this stub, while the public collection writes
    /// every record of the batch.
    /// </summary>
    public override Task<IEnumerable<TRecord>> UpsertAsync(IEnumerable<TRecord> records, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();

    public override Task DeleteAsync(TKey key, CancellationToken cancellationToken = default) => DeleteAsync([key], cancellationToken);

    /// <summary>
    /// Filtered retrieval throws NotSupportedException in this stub, while the public collection
    /// returns up to top records that match the filter.
    /// </summary>
    public override IAsyncEnumerable<TRecord> GetAsync(Expression<Func<TRecord, bool>> filter, int top, FilteredRecordRetrievalOptions<TRecord>? options = null, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();

    public override object? GetService(Type serviceType, object? serviceKey = null) =>
        serviceKey is null && serviceType.IsInstanceOfType(this) ? this : null;
}

/// <summary>
/// Options of <see cref="SqliteCollection{TKey, TRecord}"/>: the record definition.
/// </summary>
public sealed class SqliteCollectionOptions : VectorStoreCollectionOptions
{
}
