using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace OBTAVEL
{
    public static class Utils
    {
        /// <summary>
        /// The items' names in one string, such as "[a, b]".
        /// </summary>
        public static string ConvertToString(IEnumerable<Object> items)
        {
            return "[" + string.Join(", ", items.Select(item => item ? item.name : "null")) + "]";
        }

        public static void LogException(Exception e, string context)
        {
            Debug.LogError(context + ": " + e);
        }
    }
}
