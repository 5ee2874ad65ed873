/*
 * Keeps at most capacity values in memory, with case-insensitive keys, and evicts the least
 * recently used entry. A dictionary finds each key's node in a linked list ordered from most to
 * least recently used. Every operation holds one lock so the dictionary and the list stay in step.
 */
namespace Ralvadex.Messenger.Core.Cache;

/// <summary>Маленький LRU-кеш в памяти.</summary>
public sealed class MemorySlotCache<T>
    where T : class
{
    private readonly int _capacity;
    private readonly object _gate = new();
    private readonly Dictionary<string, LinkedListNode<Slot>> _map;
    private readonly LinkedList<Slot> _order = new();

    public MemorySlotCache(int capacity)
    {
        // A capacity below one is rejected.
        if (capacity < 1)
            throw new ArgumentOutOfRangeException(nameof(capacity));
        _capacity = capacity;
        _map = new Dictionary<string, LinkedListNode<Slot>>(capacity, StringComparer.OrdinalIgnoreCase);
    }

    public int Count
    {
        get
        {
            lock (_gate)
            {
                return _map.Count;
            }
        }
    }

    public T? TryGet(string key)
    {
        lock (_gate)
        {
            if (!_map.TryGetValue(key, out var node))
                return null;
            // A hit moves the entry to the front, marking it as most recently used.
            _order.Remove(node);
            _order.AddFirst(node);
            return node.Value.Value;
        }
    }

    public void Put(string key, T value)
    {
        lock (_gate)
        {
            // Replacing an existing key removes its old node first, so a key never has two list
            // entries.
            if (_map.TryGetValue(key, out var existing))
            {
                _order.Remove(existing);
                _map.Remove(key);
            }

            var node = _order.AddFirst(new Slot(key, value));
            _map[key] = node;
            // Removes entries from the tail until the count is back at capacity; with capacity 2,
            // Put a, Put b, TryGet a, Put c evicts b.
            while (_map.Count > _capacity && _order.Last != null)
            {
                _map.Remove(_order.Last.Value.Key);
                _order.RemoveLast();
            }
        }
    }

    private readonly record struct Slot(string Key, T Value);
}
