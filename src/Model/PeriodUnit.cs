/*
 * Values of the two-bit unit field in LicenceData's period data.
 */
namespace Mivolix.PrintAdmin.Licence.Model
{
	public enum PeriodUnit
	{
		Year = 0,
		Month,
		Day
	}
}
