/*
 * The default Clone deep-copies the implementer through ObjectUtil's JSON round trip.
 */
namespace BusXplorer.Utils;

public interface ICloneable<T> where T : class
{
    public T Clone()
    {
        return ObjectUtil.Clone((T)this);
    }
}
