/// <summary>
/// Holds one static byte field, Marker, which starts at zero.
/// </summary>
class Module {
	public static byte Marker;
}
