/*
 * Two modes, Periodic and Cron; Periodic, 0, is the default.
 */
namespace mideVex.Zalvinor.Transfer.ClientGUI.ViewModel
{
	public enum SchedulingMode
	{
		Periodic,
		Cron
	}
}
