// Part of the host platform's stand-in: the strategy vendor's licence server. It always refuses:
// no setting, argument or call turns its answer into a grant.
namespace NinjaTrader.NinjaScript
{
	internal static class VendorLicenseServer
	{
		internal static bool Grants(string vendor, string product) => false;
	}
}
