using System;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace ZenroTro.InsManager.Source
{
    /// <summary>
    /// A ComponentResourceManager that reads every culture's resources from the type's own
    /// assembly, falling back to the neutral resources where none for the culture are embedded.
    /// </summary>
    class SingleAssemblyComponentResourceManager : ComponentResourceManager
    {
        private readonly Type contextTypeInfo;
        private readonly Hashtable resourceSets = new Hashtable();

        public SingleAssemblyComponentResourceManager(Type t) : base(t)
        {
            contextTypeInfo = t;
        }

        protected override ResourceSet InternalGetResourceSet(CultureInfo culture, bool createIfNotExists, bool tryParents)
        {
            ResourceSet rs = (ResourceSet)resourceSets[culture];
            if (rs == null)
            {
                string name = contextTypeInfo.FullName +
                    (culture.Equals(CultureInfo.InvariantCulture) ? "" : "." + culture.Name) + ".resources";
                var stream = contextTypeInfo.Assembly.GetManifestResourceStream(name);
                if (stream == null)
                {
                    rs = culture.Equals(CultureInfo.InvariantCulture) ? null
                        : InternalGetResourceSet(CultureInfo.InvariantCulture, createIfNotExists, tryParents);
                }
                else
                {
                    // The resources are preserialized (System.Resources.Extensions), which the
                    // default ResourceReader cannot read.
                    rs = new ResourceSet(new System.Resources.Extensions.DeserializingResourceReader(stream));
                }
                if (rs != null)
                {
                    resourceSets.Add(culture, rs);
                }
            }
            return rs;
        }
    }
}
