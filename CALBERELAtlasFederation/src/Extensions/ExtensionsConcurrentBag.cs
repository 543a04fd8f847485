using System.Collections.Concurrent;

namespace CALBEREL.Atlas.Federation.Extensions
{
    /// <summary>
    /// Class to add or change functionality to the <see cref="ConcurrentBag{T}"/> type.
    /// </summary>
    internal static class ExtensionsConcurrentBag
    {
        /// <summary>
        /// Clears all entries from the specified <see cref="ConcurrentBag{T}"/>.
        /// </summary>
        /// <typeparam name="T">generic type of the <see cref="ConcurrentBag{T}"/>.</typeparam>
        /// <param name="a_bag">the <see cref="ConcurrentBag{T}"/> to be cleared.</param>
        public static void Clear<T>(this ConcurrentBag<T> a_bag)
        {
            // Items are taken until the bag is seen empty; items added by other threads meanwhile
            // are taken as well.
            while (!a_bag.IsEmpty)
            {
                a_bag.TryTake(out _);
            }
        }
    }
}
