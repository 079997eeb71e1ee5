using System;
using System.Collections.Generic;

namespace Solrovia.Peripheral.Common.Utils
{
    /// <summary>
    /// Helpers over List.
    /// </summary>
    public static class ListExtensions
    {
        /// <summary>
        /// The first item that matches, or the type's default when none does.
        /// </summary>
        public static T FirstOrDefault<T>(this List<T> list, Predicate<T> match)
        {
            int index = list.FindIndex(match);
            return index < 0 ? default(T) : list[index];
        }
    }
}
