/*
 * Priority queue that keeps a FIFO list of values for each priority in a sorted dictionary. The
 * smallest key under the comparer is served first, and values with equal priority leave in
 * insertion order.
 */
using System.Collections.Generic;

public class PriorityQueue<P, V> {
    private SortedDictionary<P, LinkedList<V>> list = new SortedDictionary<P, LinkedList<V>>();

    public void Enqueue( V value, P priority ) {
        LinkedList<V> sublist;
        if( !this.list.TryGetValue( priority, out sublist ) ) {
            sublist = new LinkedList<V>();
            this.list.Add( priority, sublist );
        }
        sublist.AddLast( value );
    }

    public V Dequeue() {
        // The first key of the sorted dictionary is the smallest; the queue must not be empty, so
        // check IsEmpty first.
        var enumerator = this.list.Keys.GetEnumerator();
        enumerator.MoveNext();
        P highestPriority = enumerator.Current;
        LinkedList<V> sublist = this.list[highestPriority];
        V value = sublist.First.Value;
        sublist.RemoveFirst();
        if( sublist.Count == 0 ) {
            this.list.Remove( highestPriority );
        }

        return value;
    }

    /// <summary>
    /// Returns true whenever oldPriority exists, and enqueues value under newPriority even if it
    /// was not in the old list.
    /// </summary>
    public bool Replace( V value, P oldPriority, P newPriority ) {
        if( !this.list.ContainsKey( oldPriority ) )
            return false;

        LinkedList<V> sublist = this.list[oldPriority];
        sublist.Remove( value );
        if( sublist.Count == 0 ) {
            this.list.Remove( oldPriority );
        }

        Enqueue( value, newPriority );
        return true;
    }

    public bool IsEmpty {
        get {
            return this.list.Count == 0;
        }
    }

    public override string ToString() {
        string str = string.Empty;

        foreach( P key in this.list.Keys ) {
            foreach( V value in this.list[key] ) {
                str += value + ", ";
            }
        }

        return str;
    }

    /// <summary>
    /// Counts distinct priorities, not queued values.
    /// </summary>
    public int GetCount() {
        return this.list.Count;
    }
}
