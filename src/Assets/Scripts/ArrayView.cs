/// <summary>
/// Window onto elements begin to end-1 of an array. The indexer shifts i by begin, so only the
/// underlying array's own bounds are checked. Arrays convert implicitly to full-length views.
/// </summary>
public struct ArrayView<T>
{
    int m_begin;
    int m_length;
    T[] m_array;

    public ArrayView(T[] array, int begin, int end)
    {
        m_array = array;
        m_begin = begin;
        m_length = end - begin;
    }

    public int Length
    {
        get { return m_length; }
    }
    public T this[int i]
    {
        get { return m_array[m_begin + i]; }
        set { m_array[m_begin + i] = value; }

    }
    public static implicit operator ArrayView<T>(T[] array)
    {
        return new ArrayView<T>(array, 0, array.Length);
    }
}
