/*
 * Lists the four gauge kinds available to testing view models.
 */
namespace Gardanix.Galileo.WPF.ViewModels.Testing
{
	public enum GaugeType
	{
		Radial,
		Linear,
		Binary,
		Enum
	}
}
