/*
 * Licensable modules numbered explicitly; no member takes 2 or 3.
 */
namespace RenmeLix.LicenseServerController
{
	public enum ecv_LicenseModule
	{
		None			= 0,
		AdvancedTools	= 1,
		Allocator5		= 4
	}
}
