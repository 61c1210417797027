namespace RenmeLix.LicenseServerController
{
	/// <summary>
	/// The products a license is asked for, one bit each. Zero asks for the license itself.
	/// </summary>
	[System.Flags]
	public enum ecv_LicenseMask
	{
		None	= 0
	}
}
