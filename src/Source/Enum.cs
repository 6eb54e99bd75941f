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

    /// <summary>
    /// Level of a log line; the name is written in brackets before every level but Normal.
    /// </summary>
    internal enum LogType
    {
        Normal,
        Debug,
        Infomation,
        Warning,
        Error,
    }

    /// <summary>
    /// Server the downloads come from; the label is the name of its URL setting.
    /// </summary>
    internal enum WebConnectType
    {
        [EnumString("DownLoadURL_GRM")]
        Production,
    }

    /// <summary>
    /// Applications whose start path is written as a portal link (the config's portal entries).
    /// </summary>
    internal enum ApplicationName
    {
        Frames,
        FramesViewer,
    }
}

namespace ZenroTro.InsManager.Source.Checker
{
    /// <summary>
    /// First column of a checklist row.
    /// </summary>
    internal enum CheckFlag
    {
        None = 0,
        Alert = 1,
        Need = 2,
    }

    /// <summary>
    /// Second column of a checklist row.
    /// </summary>
    internal enum CheckCategory
    {
        CPU,
        GPU,
        VRAM,
        RAM,
        PROC,
        INS,
        REG,
    }
}
