/*
 * Holds the vector store kind, its connection string and the vector dimension count.
 */
using Domain.Types;

namespace Domain.Models;

public record VectorStoreSettings(VectorStoreType VectorStoreType, string ConnectionString, int Dimensions);
