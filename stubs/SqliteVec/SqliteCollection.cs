// Stand-in for the CommunityToolkit.VectorData.SqliteVec connector, which is not served: only the members the project calls.
namespace CommunityToolkit.VectorData.SqliteVec;
