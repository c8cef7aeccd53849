namespace SyvoLor.Cms.Utilities {
    using System.Collections.Generic;
    using System.Web.Hosting;
    using System.Xml;
    using System.Xml.Xsl;

    /// <summary>
    /// A block without the DefaultXsl attribute gives null, not an empty string.
    /// </summary>
    public static class XslBlockSupport {
        // a block may name the view that it is shown through when its data names none
        public static string FindDefaultXsl(XmlNode block) {
            XmlNode defaultXsl = block.SelectSingleNode("@DefaultXsl");
            return defaultXsl == null ? null : defaultXsl.Value;
        }
    }

    // one compiled transform kept for each view's path
    public static class TitanXslCache {
        private static readonly Dictionary<string, XslCompiledTransform> transforms = new Dictionary<string, XslCompiledTransform>();

        public static XslCompiledTransform GetTransform(string path) {
            // Loading inside the lock compiles each path once. A Load that throws caches nothing,
            // so the next call tries again.
            lock (transforms) {
                XslCompiledTransform transform;
                if (!transforms.TryGetValue(path, out transform)) {
                    transform = new XslCompiledTransform();
                    transform.Load(HostingEnvironment.MapPath(path));
                    transforms[path] = transform;
                }
                return transform;
            }
        }
    }
}
