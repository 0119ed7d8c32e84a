using System;
using System.Linq;

namespace Dassault.Systemes.FrameworkExtensions
{
    /// <summary>
    /// Extensions of enumerations.
    /// </summary>
    public static class EnumExtensions
    {
        /// <summary>
        /// Get the attribute of the given type on an enumeration member, null when it has none.
        /// </summary>
        public static T GetAttributeOfType<T>(this Enum enumValue) where T : Attribute
        {
            var member = enumValue.GetType().GetMember(enumValue.ToString()).FirstOrDefault();
            return member?.GetCustomAttributes(typeof(T), false).OfType<T>().FirstOrDefault();
        }
    }
}
