/*
 * Keeps one language's strings in a static name-to-text table. The table is loaded from an
 * embedded XML resource in resx layout, with data elements holding a value child, and is read by
 * name or by member expression. ChangeLang, or GetString with a language, must run first; until
 * then every lookup returns an empty string. The table reloads only when the language changes or
 * the table is empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Resources;
using System.Xml;

namespace ZenroTro.InsManager.Source
{
    internal class LangResourcesManager
    {
        /// <summary>
        /// Shared by all callers. After a language is set, an unknown name throws
        /// KeyNotFoundException instead of returning an empty string.
        /// </summary>
        private static Dictionary<string, string> langResourcesTable = new Dictionary<string, string>();
        private static string lang = null;

        public static string GetString<T>(Expression<Func<T>> e)
        {
            if (lang == null)
                return "";

            // Only the member name is used, so () => Properties.Resources.Title looks up "Title".
            // A lambda whose body is not a member access throws InvalidCastException.
            MemberExpression body = (MemberExpression)e.Body;
            return langResourcesTable[body.Member.Name];
        }

        public static string GetString(string name)
        {
            if (lang == null)
                return "";

            return langResourcesTable[name];
        }

        public static string GetString(string name, string lang)
        {
            ChangeLang(lang);
            return GetString(name);
        }

        public static void ChangeLang(string lang)
        {
            // The new name is recorded even if loading fails, so later lookups use whatever table
            // remains.
            if (lang != LangResourcesManager.lang || langResourcesTable.Count() == 0)
            {
                LangResourcesManager.lang = lang;
                ReadResourcesFile(lang);
            }
        }

        private static bool ReadResourcesFile(string lang)
        {
            // The manifest name must match exactly, for example
            // "ZenroTro.InsManager.Properties.LangResources.en". A missing resource returns false
            // before Clear, so the previous language's strings stay.
            Stream fs = Assembly.GetExecutingAssembly().GetManifestResourceStream("ZenroTro.InsManager.Properties.LangResources." + lang);

            if (fs == null)
                return false;
                
            langResourcesTable.Clear();

            try
            {
                using (StreamReader sr = new StreamReader(fs))
                {
                    using (XmlTextReader reader = new XmlTextReader(fs))
                    {
                        reader.XmlResolver = null;
                        // The first element must be root; otherwise this throws, and the method
                        // returns false with the table already cleared.
                        reader.ReadStartElement("root");

                        while (reader.Read())
                        {
                            if (reader.NodeType == XmlNodeType.Element && reader.Name == "data")
                            {
                                string key = reader["name"];
                                string value = "";

                                // 次の valueタグまで進む
                                reader.ReadToFollowing("value");

                                // When no value element follows, the reader ends at the end of the
                                // document and the key keeps an empty string.
                                if (reader.Name == "value")
                                {
                                    value = reader.ReadString();
                                }

                                // Indexer assignment lets a later duplicate name overwrite the
                                // earlier one.
                                langResourcesTable[key] = value;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogWriter.WriteLine(LogType.Debug, e.ToString());
                return false;
            }
            
            return true;
        }
    }
}
