using System;
using System.Linq;

namespace GGUtil
{
    public static class TypeUtil
    {
        /// <summary>
        /// Type name for logs, with generic arguments spelled out, e.g. "List<Int32>".
        /// </summary>
        public static string GetFriendlyTypeName(Type type)
        {
            if (!type.IsGenericType) return type.Name;
            string name = type.Name.Substring(0, type.Name.IndexOf('`'));
            return name + "<" + string.Join(", ", type.GetGenericArguments().Select(GetFriendlyTypeName)) + ">";
        }
    }
}
