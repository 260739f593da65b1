namespace SpellStone.Sim.Core;

/// <summary>
/// Keeps returned objects for reuse, so a long battle does not churn the garbage collector.
/// Rented objects keep their old fields: callers reset what they use.
/// </summary>
public sealed class Pool<T>(int capacity) where T : class, new()
{
    private readonly Stack<T> free = new(capacity);

    public T Rent() => free.Count > 0 ? free.Pop() : new T();

    public void Return(T item) => free.Push(item);
}
