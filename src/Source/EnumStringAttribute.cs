/*
 * Stores one label on each enum field and reads it back by reflection from the field that has the
 * value's name.
 */
using System;

namespace ZenroTro.InsManager.Source
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
    public class EnumStringAttribute : Attribute
    {
        string enumstr;

        public EnumStringAttribute(string enumString)
        {
            this.enumstr = enumString;
        }

        public static string GetLabel(Enum value)
        {
            Type t = value.GetType();
            string s = Enum.GetName(t, value);
            var atts = (EnumStringAttribute[])t.GetField(s).GetCustomAttributes(typeof(EnumStringAttribute), false);

            // A member without the attribute yields an empty array, so atts[0] throws.
            return atts[0].enumstr;
        }
    }
}
