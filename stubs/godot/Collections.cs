// Stand-in for the Godot engine: the typed array that node queries hand out.
using System.Collections;

namespace Godot.Collections;

/// <summary>The engine's typed array, as node queries hand it out.</summary>
public sealed class Array<T> : IEnumerable<T>
{
    private readonly List<T> _items;
    internal Array(IEnumerable<T> items) => _items = [.. items];
    public int Count => _items.Count;
    public T this[int index] => _items[index];
    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
