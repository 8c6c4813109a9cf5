/*
 * Process-wide connection flag, shared through one static property.
 */
namespace RenbeVan
{
	public class Helper
	{
		public static bool ConnectSign { get; set; }
	}
}
