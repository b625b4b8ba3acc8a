using System.Collections.Generic;

namespace PRIROLOR.Util
{
    /// <summary>
    /// Maps a key to one or more values, kept in the order they were added. It is read and written
    /// from request threads and the handler's processing thread, so all access takes lockObj.
    /// </summary>
    internal class MultimapBK<TKey, TValue> where TValue : class
    {
        internal MultimapBK()
        {
            lockObj = new object();
            dictOfItems = new Dictionary<TKey, List<TValue>>();
        }

        /// <summary>
        /// Appends the value to the ones already under the key.
        /// </summary>
        internal void Add(TKey Key, TValue Value)
        {
            List<TValue> listOfValues;
            lock (lockObj)
            {
                if (!dictOfItems.TryGetValue(Key, out listOfValues))
                {
                    listOfValues = new List<TValue>();
                    dictOfItems.Add(Key, listOfValues);
                }
                listOfValues.Add(Value);
            }
        }

        /// <summary>
        /// Returns the first value added under the key, or null when there is none.
        /// </summary>
        internal TValue GetFirstItem(TKey Key)
        {
            List<TValue> listOfValues;
            lock (lockObj)
            {
                if (dictOfItems.TryGetValue(Key, out listOfValues) && 0 != listOfValues.Count)
                {
                    return listOfValues[0];
                }
            }
            return null;
        }

        Dictionary<TKey, List<TValue>> dictOfItems;
        object lockObj;
    }
}
