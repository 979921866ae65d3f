// Stand-in for the vendor's IIdentifiable<T> interface, used because the vendor library is not
// available here.
namespace GeniusSports.LiveStats.Core
{
    public interface IIdentifiable<T>
    {
        T Id { get; }
    }
}
