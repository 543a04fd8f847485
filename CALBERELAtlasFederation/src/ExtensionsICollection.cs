/*
 * Extension method that reports whether any non-generic collection has zero elements.
 */
using System.Collections;

namespace CALBEREL.Atlas.Federation
{
   internal static class ExtensionsICollection
   {
      /// <summary>
      /// Alias for Count==0
      /// </summary>
      public static bool IsEmpty(this ICollection a_collection)
      {
         return a_collection.Count == 0;
      }
   }
}
