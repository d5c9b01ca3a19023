/*
 * Keeps a bounded, most-recent-first list of distinct items: adding an item equal to one already
 * held moves it to the front, and adding past the limit drops the oldest.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Utilities
{
  internal class History<T> : IEnumerable
      where T : IEquatable<T>
  {
    private readonly uint m_maxItems;

    private LinkedList<T> m_list = new LinkedList<T>();

    public History(uint maxItems)
    {
      m_maxItems = maxItems;
    }

    public T Find(dynamic x)
    {
      if (x == null) return default(T);

      foreach (T item in m_list)
      {
        if (item.Equals(x)) return item;
      }
      return default(T);
    }

    public void Add(T element)
    {
      if (element == null) return;

      T preExisting = Find(element);

      // Removing the duplicate before the capacity check means re-adding never evicts anything:
      // with limit 3 and [c,b,a], adding a gives [a,c,b].
      if (preExisting != null)
        m_list.Remove(preExisting);

      if (m_list.Count >= m_maxItems)
        m_list.RemoveLast();

      m_list.AddFirst(element);
    }

    public IEnumerator GetEnumerator()
    {
      return m_list.GetEnumerator();
    }
  }
}
