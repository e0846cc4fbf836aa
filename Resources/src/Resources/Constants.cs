/*
 * Groups static string fields with no initializers here, so each stays null until something
 * assigns it.
 */
namespace Resources {
	public class Constants {
		public static string SPARKLE_APPCAST;
		public static string SPARKLE_APPCAST_BETA;
		public static string SPARKLE_APPCAST_ALPHA;
		/// <summary>
		/// Readonly, so only a static constructor of this class can assign it.
		/// </summary>
		public static readonly string SPARKLE_PUB_KEY;
		public static string LIMELM_GUID;
		public static readonly string SENTRY_URL;
		static nint[] InitializedData;
	}
}
