using System;
using System.Linq;

namespace ZenroTro.InsManager.Source
{
    /// <summary>
    /// Maps enum names with '_' to text with '-', because hyphens cannot appear in identifiers. For
    /// example, "ja-JP" parses as ja_JP.
    /// </summary>
    internal static class Enum<T>
    {
        public static T Parse(string name)
        {
            try
            {
                string str = name.Replace("-", "_");
                return (T)Enum.Parse(typeof(T), str);
            }
            catch
            {
                // Every failure, including a null name or an unknown value, becomes this single
                // exception type.
                throw new Exception("Enumオブジェクトの変換に失敗しました。");
            }
        }

        public static string[] GetNames()
        {
            try
            {
                return Enum.GetNames(typeof(T)).Select(s => s.Replace("_", "-")).ToArray();
            }
            catch
            {
                // On failure this returns a one-element array whose element is null.
                return new string[1];
            }
        }

        public static string GetName(object value)
        {
            try
            {
                return Enum.GetName(typeof(T), value);
            }
            catch
            {
                // Enum.GetName gives null, not "", for a value that is not defined.
                return "";
            }
        }
    }
}
