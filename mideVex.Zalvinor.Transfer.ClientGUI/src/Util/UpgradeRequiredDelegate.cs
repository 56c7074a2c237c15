/*
 * Delegate taking a System.Version, matching App's upgrade-required handler signature.
 */
namespace mideVex.Zalvinor.Transfer.ClientGUI.Util
{
	public delegate void UpgradeRequiredDelegate(System.Version version);
}
