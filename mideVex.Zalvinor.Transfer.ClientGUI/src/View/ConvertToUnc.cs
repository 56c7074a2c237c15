/*
 * Three-valued option numbered 0 to 2; Never, 0, is the default.
 */
namespace mideVex.Zalvinor.Transfer.ClientGUI.View
{
	public enum ConvertToUnc
	{
		Never = 0,
		RemoteOnly,
		Always
	}
}
