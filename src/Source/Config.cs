/*
 * Defines the installer configuration as an XmlSerializer model rooted at a config element. Nested
 * value types describe components, CAD products, installable applications with their editions,
 * registry keys, shortcuts and log files. Deserialize loads the model from an embedded resource
 * and builds the RegKeys index of registry keys that have an id. It then replaces the language
 * list and subsidiary with fixed values and defaults the target CPU. Most nested types are
 * structs, so a flag changed on a copy stays on that copy; registry key state is kept current by
 * storing changed values back through UpdateRegKeyState.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace ZenroTro.InsManager.Source
{    
    /// <summary>
    /// Root element name; Version, ID and Media below are attributes of that element.
    /// </summary>
    [XmlRootAttribute("config")]
    public class Config
    {
        /// <summary>
        /// One component, referenced by its ID from the component lists of application exec
        /// entries; its Reg element is gathered into RegKeys.
        /// </summary>
        public struct Component
        {
            #region Component Element clas
            [XmlAttribute("id")]
            public int ID { get; set; }

            [XmlAttribute("name")]
            public string Name { get; set; }

            [XmlElement("reg")]
            public RegKey Reg { get; set; }

            [XmlElement("path")]
            public string Path { get; set; }

            [XmlElement("args")]
            public string Args { get; set; }

            [XmlElement("cpu")]
            public string CPU { get; set; }

            [XmlElement("os")]
            public string OS { get; set; }

            [XmlElement("buildNoUnder")]
            public string BuildNoUnder { get; set; }

            [XmlElement("buildNoOrMore")]
            public string BuildNoOrMore { get; set; }
            #endregion            

            /// <summary>
            /// Runtime state only; it is neither read from nor written to XML.
            /// </summary>
            [XmlIgnore]
            public bool IsInstalled { get; set; }

            /// <summary>
            /// Because Component is a struct, this changes only the value it is called on; a
            /// Component taken from ComponentList must be stored back into the list for the flag to
            /// persist.
            /// </summary>
            internal void SetInstalled(bool flag)
            {
                this.IsInstalled = flag;
            }
        }

        /// <summary>
        /// A CAD product. Each ver element is one version with its own registry keys and env
        /// entries, repeated directly under the item with no wrapper element, because the lists use
        /// XmlElement.
        /// </summary>
        public struct Cad
        {
            [XmlAttribute("name")]
            public string Name { get; set; }
            [XmlAttribute("code")]
            public string Code { get; set; }
            [XmlAttribute("cadid")]
            public string CadID { get; set; }
            [XmlAttribute("im")]
            public string CadImageName { get; set; }
            [XmlElement("ver")]
            public List<CadVersion> CadVersions { get; set; }
            public struct CadVersion
            {
                [XmlAttribute("name")]
                public string Name { get; set; }
                [XmlElement("reg")]
                public List<RegKey> RegKey { get; set; }
                [XmlElement("env")]
                public List<Environments> EnvKey { get; set; }
                /// <summary>
                /// key and check come from attributes, and the element text becomes Value.
                /// </summary>
                public struct Environments
                {
                    [XmlAttribute("key")]
                    public string Key { get; set; }
                    [XmlAttribute("check")]
                    public string Check { get; set; }
                    [XmlText()]
                    public string Value { get; set; }                    
                }
    
            }
        }


        /// <summary>
        /// Exec is read from repeated exec elements, while proc is a wrapper element whose name
        /// children fill ExeName.
        /// </summary>
        public struct Application
        {
            [XmlAttribute("id")]
            public int ID { get; set; }
            [XmlAttribute("name")]
            public string Name { get; set; }
            [XmlElement("exec")]
            public List<AppExec> Exec { get; set; }
            [XmlAttribute("type")]
            public string Type { get; set; }
            [XmlArray("proc")]
            [XmlArrayItem("name")]
            public List<string> ExeName { get; set; }
            /// <summary>
            /// One exec entry of an application. Its edition, component and uninstall elements are
            /// wrappers around their items, and prompt is a single child element.
            /// </summary>
            public struct AppExec
            {
                [XmlAttribute("ver")]
                public string Version { get; set; }
                [XmlAttribute("args")]
                public string Args { get; set; }
                [XmlAttribute("spdir")]
                public string SupportDirectory { get; set; }

                [XmlAttribute("spKey")]
                public string SupportKey { get; set; }

                [XmlArray("edition")]
                [XmlArrayItem("cad")]
                public List<Edition> Editions { get; set; }

                /// <summary>
                /// Holds Component.ID values read from the id children of the component element.
                /// </summary>
                [XmlArray("component")]
                [XmlArrayItem("id")]
                public List<int> NeedComponent { get; set; }
                [XmlAttribute("exec")]
                public string ExecutePath { get; set; }
                [XmlElement("prompt")]
                public Prompt Prompts { get; set; }

                [XmlArray("uninstall")]
                [XmlArrayItem("exec")]
                public List<Uninstall> Uninstalls { get; set; }

                public struct Uninstall
                {
                    [XmlAttribute("cadid")]
                    public string CADID { get; set; }
                    [XmlAttribute("args")]
                    public string Args { get; set; }
                    [XmlText()]
                    public string ExePath { get; set; }
                }
                public struct Prompt
                {
                    [XmlAttribute("type")]
                    public string Type { get; set; }
                    [XmlElement("lang")]
                    public List<PromptMessage> PromptMessageList { get; set; }
                    /// <summary>
                    /// Public fields rather than properties; XmlSerializer maps both.
                    /// </summary>
                    public struct PromptMessage
                    {
                        [XmlAttribute("code")]
                        public string LangCode;
                        [XmlText()]
                        public string Message;
                    }
                }
                /// <summary>
                /// One edition, read from a cad item under edition. Its text content, its name
                /// child and its attributes are all read; Installed is runtime state only.
                /// </summary>
                public struct Edition
                {
                    [XmlAttribute("id")]
                    public string ID { get; set; }
                    [XmlAttribute("size")]
                    public string FileSize { get; set; }
                    [XmlAttribute("exec")]
                    public string ExecutePath { get; set; }
                    [XmlAttribute("args")]
                    public string Args { get; set; }
                    [XmlElement("name")]
                    public string Name { get; set; }

                    [XmlText()]
                    public string Text { get; set; }

                    [XmlAttribute("spdir")]
                    public string SupportDirectory { get; set; }

                    [XmlAttribute("spKey")]
                    public string SupportKey { get; set; }

                    [XmlIgnore]
                    public bool Installed { get; set; }

                    /// <summary>
                    /// Read from reg items inside a registry wrapper; RegKeyList adds them to
                    /// RegKeys.
                    /// </summary>
                    [XmlArray("registry")]
                    [XmlArrayItem("reg")]
                    public List<RegKey> InstallCheck { get; set; }

                    #region サブ構造
                    [XmlElement("dbimport")]
                    public DBImport DbImport { get; set; }

                    /// <summary>
                    /// A class, unlike the structs around it, so copies of an Edition share one
                    /// DBImport instance; a missing dbimport element leaves it null.
                    /// </summary>
                    public class DBImport
                    {
                        [XmlAttribute("path")]
                        public string Path { get; set; }

                        [XmlAttribute("args")]
                        public string Args { get; set; }

                        [XmlAttribute("ver")]
                        public string Version { get; set; }

                    }
                    #endregion
                }
                
            }            
        }

        /// <summary>
        /// Used by components, CAD versions and editions alike; ID is the lookup key in
        /// Config.RegKeys.
        /// </summary>
        public struct RegKey
        {
            #region Installer Editry
            [XmlAttribute("id")]
            public string ID { get; set; }

            [XmlAttribute("key")]
            public string Key { get; set; }

            [XmlAttribute("name")]
            public string Name { get; set; }

            [XmlAttribute("check")]
            public string Check { get; set; }

            [XmlText()]
            public string Value { get; set; }
            #endregion            

            [XmlIgnore]
            public bool Installed { get; set; }

            /// <summary>
            /// Same copy rule as Component.SetInstalled: pass the changed value to
            /// UpdateRegKeyState so that it shows up through RegKeys.
            /// </summary>
            internal void SetInstalled(bool flag)
            {
                this.Installed = flag;
            }

        }

        /// <summary>
        /// Code comes from the attribute and the display text from the element content; GetLangCode
        /// looks entries up by that display text.
        /// </summary>
        public struct Language {
            [XmlAttribute("code")]
            public string Code { get; set; }
            [XmlText()]
            public string Value { get; set; }
        }
        /// <summary>
        /// Used by both the shortcut and the portal lists, each reading app items inside its own
        /// wrapper element.
        /// </summary>
        public struct Shortcut
        {
            [XmlAttribute("name")]
            public string Name { get; set; }
            [XmlAttribute("id")]
            public string ID { get; set; }
            [XmlAttribute("type")]
            public string Type { get; set; }
            [XmlAttribute("condition")]
            public string condition { get; set; }
            [XmlElement("link")]
            public string Link { get; set; }
            [XmlElement("args")]
            public string Args { get; set; }
            [XmlElement("icon")]
            public string IconPath { get; set; }
            [XmlElement("index")]
            public string Index { get; set; }

            [XmlElement("target")]
            public string Target { get; set; }
            [XmlElement("portal")]
            public string Portal { get; set; }
        }

        public struct LogFile
        {
            [XmlElement("common")]
            public string CommonDirectory;

            [XmlElement("manager")]
            public string ManagerFileName { get; set; }

            [XmlArray("setup")]
            [XmlArrayItem("applog")]
            public List<SetupLog> LogOutput { get; set; }

            /// <summary>
            /// Takes the first SetupLog whose AppID equals id, so First throws
            /// InvalidOperationException when none matches. Environment variables in
            /// CommonDirectory are expanded before the join. Example: "%TEMP%\logs" with a.log
            /// gives the expanded temp folder plus \logs\a.log. A rooted FileName makes
            /// Path.Combine return it unchanged.
            /// </summary>
            internal string OutputLogPath(string id)
            {
                var sLog = LogOutput.First(tmp => tmp.AppID == id);
                return Path.Combine(Environment.ExpandEnvironmentVariables(this.CommonDirectory), sLog.FileName);
            }
            public struct SetupLog
            {
                [XmlAttribute("id")]
                public string AppID { get; set; }
                [XmlText()]
                public string FileName { get; set; }

            }
        }

        private const string XMLPATH = ".\\TELSAREX_RD\\info.xml";

        [XmlAttribute("version")]
        public string Version { get; set; }

        [XmlAttribute("ID")]
        public int ID { get; set; }

        [XmlAttribute("media")]
        public string Media { get; set; }

        [XmlElement("title")]
        public string Title { get; set; }

        [XmlElement("TargetCPU")]
        public string TargetCPU { get; set; }
        
        #region CAD前アプリケーションインストール列            
        /// <summary>
        /// XmlSerializer reads this as xsd:boolean, so the element must hold true, false, 1 or 0.
        /// </summary>
        [XmlElement("developmode")]
        public bool developMode { get; set; }                        

        [XmlArray("langList")]
        [XmlArrayItem("lang")]
        public List<Language> LanguageList { get; set; }
        [XmlElement("subsidiary")]
        public string Subsidiary { get; set; }
        [XmlArray("components")]
        [XmlArrayItem("comp")]
        public List<Component> ComponentList { get; set; }
        [XmlArray("cad")]
        [XmlArrayItem("item")]
        public List<Cad> CadList { get; set; }
        [XmlArray("install")]
        [XmlArrayItem("app")]
        public List<Application> InstallList { get; set; }
        #endregion
        #region CAD
        [XmlArray("shortcut")]
        [XmlArrayItem("app")]
        public List<Shortcut> ShortCut { get; set; }
        [XmlArray("portal")]
        [XmlArrayItem("app")]
        public List<Shortcut> Portal { get; set; }

        #endregion
        #region CADインストーラ列
        [XmlArray("insreg")]
        [XmlArrayItem("reg")]
        public List<InstallInfo> InstallRegKey { get; set; }

        public struct InstallInfo
        {
            [XmlAttribute("name")]
            public string Name;
            [XmlText()]
            public string Key;
        }
        #endregion
        [XmlElement("freeSpace")]
        public string HDDFreeSpace { get; set; }

        /// <summary>
        /// Must be an integer in the XML; otherwise deserialization fails and Deserialize returns
        /// null.
        /// </summary>
        [XmlElement("needtime")]
        public int NeedTime { get; set; }

        [XmlArray("afterexit")]
        [XmlArrayItem("run")]
        public List<string> RunAfterExitList { get; set; }




        /// <summary>
        /// Public struct field; when the logfile element is absent, every member is left at its
        /// default.
        /// </summary>
        [XmlElement("logfile")]
        public LogFile LogFileOutput;



        #region 検索用代理キー
        /// <summary>
        /// Built by RegKeyList during Deserialize and null until then, so UpdateRegKeyState needs
        /// that call to have run.
        /// </summary>
        [XmlIgnore()]
        internal Dictionary<string, RegKey> RegKeys { get; set; }
        /// <summary>
        /// Collects registry keys in a fixed order (component keys, then CAD version keys, then
        /// edition install checks) and indexes them by ID. A later key with the same ID replaces an
        /// earlier one, so the last one in that order wins.
        /// </summary>
        internal void RegKeyList()
        {
            List<RegKey> AllRegKeyList = new List<RegKey>();
            
            AllRegKeyList.AddRange(this.ComponentList.Select(tmp => tmp.Reg ));

            foreach (var c in this.CadList)
            {
                foreach (var cv in c.CadVersions)
                {
                    AllRegKeyList.AddRange( cv.RegKey );
                }
            }

            foreach (var ins in InstallList)
            {
                foreach (var exec in ins.Exec)
                {
                    foreach (var edtion in exec.Editions)
                    {
                        AllRegKeyList.AddRange(edtion.InstallCheck);
                    }
                }
            }

            RegKeys = new Dictionary<string, RegKey>();
            foreach (var key in AllRegKeyList)
            {
                // A component without a registry element, or a key without an id, has nothing to look up.
                if (key.ID != null)
                {
                    RegKeys[key.ID] = key;
                }
            }

        }


        /// <summary>
        /// Replaces the stored copy under reg.ID. Because RegKey is a struct, this is how a changed
        /// Installed flag reaches later lookups. A new ID adds an entry, and a null ID throws.
        /// </summary>
        internal void UpdateRegKeyState(RegKey reg)
        {
            RegKeys[reg.ID] = reg;            
        }


        #endregion


        /// <summary>
        /// Loads the configuration from the embedded info.xml resource. Any failure, including a
        /// missing resource or invalid XML, shows two message boxes, logs the error and returns
        /// null, so callers must check for null.
        /// </summary>
        internal static Config Deserialize()
        {
            try
            {
                XmlSerializer srzObj = new XmlSerializer(typeof(Config));
                var st = new StreamReader(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("ZenroTro.InsManager.TELSAREX_RD.info.xml"), Encoding.UTF8);
                Config xmlConfig = srzObj.Deserialize(st) as Config;
                // The index is built from the XML as loaded, before the overrides below.
                xmlConfig.RegKeyList();
                st.Close();

                // The XML's own languages and subsidiary are discarded: the result has Subsidiary
                // GRM and a single English entry with code en.
                xmlConfig.LanguageList.Clear();
                xmlConfig.Subsidiary = "GRM";
                xmlConfig.LanguageList.Add(new Language() { Code = "en", Value = "English(GRM)" });

                // An empty or missing TargetCPU falls back to x64.
                if(string.IsNullOrEmpty(xmlConfig.TargetCPU))
                {
                    xmlConfig.TargetCPU = "x64";
                }
                return xmlConfig;

            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.ToString());
                System.Windows.Forms.MessageBox.Show("Cannot open configuration file.");
                LogWriter.WriteLine(LogType.Debug, ex.ToString());
            }

            return null ;
        }

        /// <summary>
        /// Matches on the display Value, not on Code; with no match, List.Find returns a default
        /// Language whose fields are null.
        /// </summary>
        internal Language GetLangCode(string lang)
        {
            return this.LanguageList.Find(tmp => tmp.Value == lang);          
        }

        /// <summary>
        /// Display values in list order; right after Deserialize this is the single English(GRM)
        /// entry.
        /// </summary>
        internal string[] GetLangList()
        {
            return this.LanguageList.Select(tmp => tmp.Value).ToArray();
        }
        
    }
}
