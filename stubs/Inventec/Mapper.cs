// Stand-in for the hospital system's object mapper (Inventec.Common.Mapper), which can't be had.
using System.Reflection;

namespace Inventec.Common.Mapper
{
    public static class DataObjectMapper
    {
        /// <summary>
        /// Copies each readable public property of source onto the same-named writable property
        /// of destination; references are copied as they are (a shallow copy).
        /// </summary>
        public static void Map<T>(T destination, object source)
        {
            foreach (PropertyInfo property in source.GetType().GetProperties())
            {
                PropertyInfo target = typeof(T).GetProperty(property.Name);
                if (property.CanRead && target != null && target.CanWrite)
                {
                    target.SetValue(destination, property.GetValue(source));
                }
            }
        }
    }
}
