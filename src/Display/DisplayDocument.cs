namespace SyvoLor.Cms.Display {
    using System;
    using System.Web.Hosting;
    using System.Xml;

    // A document of the site, kept as App_Data/Documents/{DocID}.xml.
    public class DisplayDocument {
        private XmlDocument _document = new XmlDocument();

        // live: the site's own view of the document; this store keeps one copy, shown to the site and the workstation alike
        public DisplayDocument(short appID, int docID, String userName, String userPassword, bool live) {
            // Only docID picks the file. A missing or malformed file throws out of the
            // constructor.
            _document.Load(HostingEnvironment.MapPath(String.Format("~/App_Data/Documents/{0}.xml", docID)));
        }

        public XmlDocument DocumentAsXml {
            get { return _document; }
        }

        public string SiteIDAsString {
            // Throws when the document has no /DispDocument/SiteID.
            get { return _document.SelectSingleNode("/DispDocument/SiteID").InnerText; }
        }
    }
}
