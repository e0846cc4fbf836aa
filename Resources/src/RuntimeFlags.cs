/// <summary>
/// Holds one internal static flag, Enabled, which starts false until set.
/// </summary>
class RuntimeFlags {
	internal static bool Enabled;
}
