// Stand-in for the SiteBlockSupport web service that keeps form records, which can't be had here:
// each call stores one record as a file in App_Data/FormRecords.
namespace SyvoLor.WebService.SiteBlockSupportWS {
    using System;
    using System.IO;
    using System.Web.Hosting;
    using System.Xml;

    public class SiteBlockSupportService {
        public void WriteFormBlockData(short appID, int docID, int blockID, string formName, string userName, string userPassword, string sessionID, string clientIP, string formData) {
            XmlDocument record = new XmlDocument();
            record.LoadXml(String.Format("<FormRecord>{0}</FormRecord>", formData));
            record.DocumentElement.SetAttribute("FormName", formName);
            record.DocumentElement.SetAttribute("ApplicationID", appID.ToString());
            record.DocumentElement.SetAttribute("DocID", docID.ToString());
            record.DocumentElement.SetAttribute("BlockID", blockID.ToString());
            record.DocumentElement.SetAttribute("UserName", userName);
            record.DocumentElement.SetAttribute("SessionID", sessionID);
            record.DocumentElement.SetAttribute("ClientIP", clientIP);
            string folder = HostingEnvironment.MapPath("~/App_Data/FormRecords");
            Directory.CreateDirectory(folder);
            record.Save(Path.Combine(folder, String.Format("{0:yyyyMMddHHmmssfff}-{1}.xml", DateTime.UtcNow, Guid.NewGuid())));
        }
    }
}
