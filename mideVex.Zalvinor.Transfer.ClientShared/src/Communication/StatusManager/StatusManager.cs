/*
 * Lets an object expose a named status of type T; StatusChanged handlers receive the manager
 * itself and read its current Status from it.
 */
namespace mideVex.Zalvinor.Transfer.ClientShared.Communication.StatusManager
{
    public delegate void StatusChangedEventHandler<T>(IStatusManager<T> changedStatusManager);

    public interface IStatusManagerProvider<T>
    {
        IStatusManager<T> StatusManager { get; }
    }

    public interface IStatusManager<T>
    {
        event StatusChangedEventHandler<T> StatusChanged;

        string Name { get; }

        T Status { get; }
    }
}
