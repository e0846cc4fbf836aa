/*
 * Checks the SQLite-backed embedding repository in a temporary folder made per test instance and
 * deleted in Dispose. xUnit creates a new instance for each test, so every test gets its own
 * database file. Vectors have three components, and each item holds one vector per pooling type.
 */
using Domain.Models;
using Domain.Types;
using VectorStore;
using VectorStore.Context;
using Xunit;

namespace Tests;

/// <summary>
/// EmbeddingRepository as the jobs use it: one vector per item and pooling type, searched by cosine.
/// </summary>
public sealed class LowerLayerEmbeddingTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("lower-vs-").FullName;
    private readonly VectorStoreSettings _settings;
    private readonly EmbeddingRepository _repository = new(new EmbeddingCollectionFactory());

    public LowerLayerEmbeddingTests() =>
        _settings = new VectorStoreSettings(VectorStoreType.SQLITE, Path.Combine(_folder, "embeddings.db"), 3);

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task Search_ReturnsBestFirst_OnlyForThePoolingType_AndUpsertReplaces()
    {
        // near is upserted twice, and the second vector must replace the first. other is stored
        // under Max only, so a Mean search must skip it although it matches the query exactly.
        ItemIdentifier near = ItemIdentifier.New, far = ItemIdentifier.New, other = ItemIdentifier.New;
        await _repository.EnsureCollectionExistsAsync(_settings);
        await _repository.UpsertEmbeddingAsync(_settings, far, PoolingType.Mean, [0, 1, 0]);
        await _repository.UpsertEmbeddingAsync(_settings, near, PoolingType.Mean, [0, 0, 1]);
        await _repository.UpsertEmbeddingAsync(_settings, near, PoolingType.Mean, [1, 0.1f, 0]);
        await _repository.UpsertEmbeddingAsync(_settings, other, PoolingType.Max, [1, 0, 0]);

        var results = await _repository.SearchAsync(_settings, [1, 0, 0], 5, PoolingType.Mean);

        Assert.Equal([near, far], results.Select(result => result.Identifier));
        // The cosine of [1, 0.1, 0] with [1, 0, 0] is 1 / √1.01 ≈ 0.995, and far's [0, 1, 0] gives
        // 0.
        Assert.Equal(0.995f, results[0].Score, 0.001f);
        Assert.Equal(0f, results[1].Score, 0.001f);
        // A limit of 1 returns only the best match.
        Assert.Single(await _repository.SearchAsync(_settings, [1, 0, 0], 1, PoolingType.Mean));
        Assert.Equal(new float[] { 1, 0.1f, 0 }, await _repository.GetEmbeddingAsync(_settings, near, PoolingType.Mean));
    }

    [Fact]
    public async Task Delete_RemovesEveryPoolingTypeOfTheItem()
    {
        ItemIdentifier gone = ItemIdentifier.New, kept = ItemIdentifier.New;
        await _repository.EnsureCollectionExistsAsync(_settings);
        // Every pooling type is stored for gone, so the delete must remove all of them, not just
        // one.
        foreach (var poolingType in Enum.GetValues<PoolingType>())
            await _repository.UpsertEmbeddingAsync(_settings, gone, poolingType, [1, 0, 0]);
        await _repository.UpsertEmbeddingAsync(_settings, kept, PoolingType.Max, [1, 0, 0]);

        await _repository.DeleteAsync(_settings, [gone]);

        Assert.Null(await _repository.GetEmbeddingAsync(_settings, gone, PoolingType.Mean));
        // Only kept remains under Max after the delete.
        Assert.Equal([kept], (await _repository.SearchAsync(_settings, [1, 0, 0], 5, PoolingType.Max)).Select(result => result.Identifier));
    }
}
