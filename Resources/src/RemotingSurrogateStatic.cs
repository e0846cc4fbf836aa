/// <summary>
/// Holds one static flag readable and writable across the assembly.
/// </summary>
internal class RemotingSurrogateStatic
{
  /// <summary>
  /// Starts false, the default for an uninitialized static bool.
  /// </summary>
  internal static bool IsActive;
}
