/*
 * Tracking states a unit of work reports for rows and descriptors.
 */
namespace GenericClient.Interfaces.Enums
{
    public enum StateInUoW
    {
        New,
        Deleted,
        Clean,
        Dirty,
        Unknown
    }
}
