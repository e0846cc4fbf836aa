// Stand-in for the maker's Hermes media engine, which cannot be had: only the members the project calls.
// The engine declares its log level enum inside a namespace of this name; the project imports it with `using`.
namespace FenleNex.Win.SharedDependencies.HermesController.IHermesLogLevel;

/// <summary>Log level of a Hermes call. <see cref="Off"/> is 0, because callers pass a plain 0 for "quiet".</summary>
public enum HermesLogLevel
{
    Off = 0,
    Debug,
}
