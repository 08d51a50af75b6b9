/*
 * Helpers over plain lists. The first is a fixed-size ring buffer kept in a List, with the running
 * index held by the caller. The others are null and empty tests, random filling of an array,
 * copying a sequence into a list in random order, and random picking or removal of elements.
 * RandRemove, RandGet and RandRemoveObj choose their index from one shared static Random. The
 * RandAddRange overloads get their order by repeatedly calling RandRemove on a pool of indexes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace OBDEREN.Common.Utils
{
    public static class ListExtensions
    {
        public static void RoundBufferAdd<TSource>(this List<TSource> source, TSource item, ref int runningIndex, int roundBufferSize)
        {
            // The caller must keep runningIndex between calls and pass the same roundBufferSize
            // each time. With size 3, adding a, b, c, d leaves the list as [d, b, c] with
            // runningIndex 1, which is the slot of the oldest item.
            if (source.Count < roundBufferSize)
            {
                // we are in initial buffering... nothing to do...
                runningIndex = 0;
                source.Add(item);
            }
            else
            {
                // Once full, the item at runningIndex is the oldest, so it is the one overwritten;
                // the index then advances and wraps to 0 at roundBufferSize.
                source[runningIndex] = item;
                if (++runningIndex >= roundBufferSize)
                {
                    runningIndex = 0;
                }
            }
        }

        /// <summary>
        /// Enumerate in a forward, calculated manner...
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <param name="source"></param>
        /// <param name="runningIndex"></param>
        /// <returns></returns>
        public static IEnumerable<TSource> RoundBufferEnum<TSource>(this List<TSource> source, int runningIndex)
        {
            int i = 0;
            // Starts at runningIndex and wraps to 0, yielding exactly Count items from oldest to
            // newest. For [d, b, c] with index 1 the order is b, c, d. While filling, the index is
            // 0, so items come out in insertion order.
            int j = runningIndex;
            while (i < source.Count)
            {
                yield return source[j];
                i++;
                j++;
                if (j >= source.Count)
                {
                    j = 0;
                }
            }
        }

        public static bool IsNullOrEmpty<TSource>(this IEnumerable<TSource> source)
        {
            // Any may begin enumerating the source, so a lazy sequence runs at least its first
            // step.
            return source == null || !source.Any();
        }

        public static bool IsEmpty<TSource>(this IEnumerable<TSource> source)
        {
            // Unlike IsNullOrEmpty, a null source is not accepted here and Any throws.
            return !source.Any();
        }

        public static bool IsListNullOrEmpty(this IList list)
        {
            return list == null || list.Count == 0;
        }

        public static bool IsListEmpty(this IList list)
        {
            // A null list throws here, because Count is read directly.
            return list.Count == 0;
        }

        public static void RandInitArray(this object[] arr, Func<object> randGen)
        {
            for (int i = 0; i < arr.Length; i++)
            {
                // Each slot gets its own call to randGen, so the generator decides whether values
                // repeat.
                arr[i] = randGen();
            }
        }

        /// <summary>
        /// This will add the range randomly... it will not ADD the enumerated in increasing order. all points will be considered spread....
        /// </summary>
        /// <param name="list"></param>
        /// <param name="lst"></param>
        public static void RandAddRange(this IList list, IEnumerable lst)
        {
            // The items are buffered first so they can be picked by position. Each loop removes
            // one random remaining index, so every item, duplicates included, is added exactly
            // once in a random order.
            List<int> indexes = new List<int>();
            var listOfObject = new List<object>();
            int start = 0;
            foreach (object o in lst)
            {
                indexes.Add(start++);
                listOfObject.Add(o);
            }
            while (!indexes.IsListEmpty())
            {
                int i = indexes.RandRemove();
                var item = listOfObject[i];
                list.Add(item);
            }
        }

        public static void RandAddRange<T>(this IList list, List<T> lst)
        {
            // The array argument binds to the Array overload, which is more specific than
            // IEnumerable.
            list.RandAddRange(lst.ToArray());
        }

        /// <summary>
        /// This will add the range randomly... it will not ADD the enumerated in increasing order. all points will be considered spread....
        /// </summary>
        /// <param name="list"></param>
        /// <param name="array"></param>
        public static void RandAddRange(this IList list, Array array)
        {
            // The index pool holds 0 to Length - 1. GetValue with one index needs a
            // one-dimensional array.
            List<int> indexes = new List<int>(array.Length);
            for (int i = 0; i < array.Length; i++)
            {
                indexes.Add(i);
            }
            while (!indexes.IsListEmpty())
            {
                int i = indexes.RandRemove();
                var item = array.GetValue(i);
                list.Add(item);
            }
        }

        private static readonly Random Rand = new Random();
        public static T RandRemove<T>(this IList<T> list)
        {
            if (((IList)list).IsListNullOrEmpty())
                throw new Exception("RandRemove: RandList shouldn't be empty when calling this method. Don't know what to return in this case...");
            // Next(Count) returns a value from 0 to Count - 1, so every element has the same
            // chance of being picked.
            int i = Rand.Next(list.Count);
            T item = list[i];
            list.RemoveAt(i);
            return item;
        }

        /// <summary>
        /// Gets a random entry from array but doesn't remove it.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="list"></param>
        /// <param name="i"></param>
        /// <returns></returns>
        public static T RandGet<T>(this IList<T> list, out int i)
        {
            if (((IList)list).IsListNullOrEmpty())
                throw new Exception("RandRemove: RandList shouldn't be empty when calling this method. Don't know what to return in this case...");
            // The chosen index is returned through i so the caller can later remove or replace
            // that element.
            i = Rand.Next(list.Count);
            return list[i];
        }

        public static object RandRemoveObj(this IList list)
        {
            if (list.IsListNullOrEmpty())
                throw new Exception("RandRemove: RandList shouldn't be empty when calling this method. Don't know what to return in this case...");
            int i = Rand.Next(list.Count);
            object item = list[i];
            list.RemoveAt(i);
            return item;
        }
    }
}
