/*
 * Declares public contracts for renting and returning arrays and for reporting line and position
 * information.
 */
namespace Newtonsoft.Json
{
    public interface IArrayPool<T>
    {
        T[] Rent(int minimumLength);
        void Return(T[] array);
    }

    public interface IJsonLineInfo
    {
        bool HasLineInfo();
        int LineNumber { get; }
        int LinePosition { get; }
    }
}
