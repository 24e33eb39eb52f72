// The game's plain stand-in: BinarySearchDictionary, a dictionary kept sorted by key.
using System.Collections.Generic;

public partial class BinarySearchDictionary<TKey, TValue> : SortedDictionary<TKey, TValue>
{
    public BinarySearchDictionary()
    {
    }

    public BinarySearchDictionary(IDictionary<TKey, TValue> other)
        : base(other)
    {
    }

    public object Clone()
    {
        return new BinarySearchDictionary<TKey, TValue>(this);
    }
}
