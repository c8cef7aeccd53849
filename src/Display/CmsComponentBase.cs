namespace SyvoLor.Cms.Display {
    using System;
    using System.Web.UI;
    using System.Xml;

    // A control that the CMS display page hosts for one block of the document it shows.
    public abstract class CmsComponentBase : Control {
        /// <summary>
        /// Subclasses write their whole markup here.
        /// </summary>
        protected abstract void CmsRenderContents(HtmlTextWriter writer);

        /// <summary>
        /// Child controls are never rendered, because base.Render is not called.
        /// </summary>
        protected override void Render(HtmlTextWriter writer) {
            CmsRenderContents(writer);
        }
    }

    public interface IBlockCmsComponent {
        /// <summary>
        /// Call after the control joins a page, since this.Page is read here. blockNumber counts
        /// from 1.
        /// </summary>
        void InitializeCmsComponent(short appID, String applicationPath, String userLogin, String userPassword, int docID, XmlNode block, int blockNumber);
    }

    // The page that hosts the components registers the script-callable web services that they use.
    public interface IAjaxWebServiceManager {
        void RegisterWebService(string path);
    }
}
