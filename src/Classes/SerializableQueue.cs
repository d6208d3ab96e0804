using System.Collections.Generic;
using System.Linq;

namespace Images
{
    /// <summary>
    /// A queue that XmlSerializer can write and read back
    /// </summary>
    public class SerializableQueue<T> : Queue<T>
    {
        public T this[int index]
        {
            get { return this.ElementAt(index); }
        }

        public void Add(T item)
        {
            Enqueue(item);
        }
    }
}
