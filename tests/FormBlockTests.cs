/*
 * xUnit tests that drive the running site through Browser and then read the mail folder and the
 * stored form records. Each test marks its input with its own token, so searches find only what
 * that test caused. Documents 1 to 4 are the site's samples. Documents 91 to 93 are edited copies
 * of document 1 that a test writes and then deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace SyvoLor.Cms.Tests {
    public class FormBlockTests {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets a fresh token and a Browser
        /// with its own cookies.
        /// </summary>
        private readonly string token = "t" + Guid.NewGuid().ToString("N").Substring(0, 10);
        private readonly Browser browser = new Browser();

        private Dictionary<string, string> Fields() {
            // The keys are the form's input names, cmsFormS_Topic as it stands.
            return new Dictionary<string, string> { { "cmsForms_Name", token }, { "cmsForms_Email", token + "@example.org" }, { "cmsFormS_Topic", "topic-" + token } };
        }

        [Fact]
        public void SiteShowsTheFormPrefilledFromTheAddressWithAHiddenHoneypot() {
            // "Ann+Lee" in the query string arrives as "Ann Lee" and prefills the Name input.
            string page = browser.Get("Default.aspx?cmsForms_Name=Ann+Lee");
            Assert.Contains("data-state=\"Entry\"", page);
            Assert.Contains("name=\"cmsForms_Name\" type=\"text\" value=\"Ann Lee\"", page);
            // The honeypot is named cmsForms_ followed by digits, and it is empty and hidden.
            Assert.Matches("name=\"cmsForms_[0-9]+\" value=\"\" style=\"display:none\"", page);
        }

        [Fact]
        public void WorkstationPreviewShowsTheWorkstationStateForTheDefaultDocumentOnly() {
            // The workstation state shows only for the default document. Document 2 stays in
            // Entry, and document 3 in workstation mode serves no captcha script.
            Assert.Contains("data-state=\"Workstation\"", browser.Get("Default.aspx?Workstation=1"));
            Assert.Contains("data-state=\"Entry\"", browser.Get("Default.aspx?DocID=2&Workstation=1"));
            Assert.DoesNotContain("captcha.ashx", browser.Get("Default.aspx?DocID=3&Workstation=1"));
        }

        [Fact]
        public void PostSubmissionMailsStoresAndThanksOrRedirects() {
            browser.Get("Default.aspx");
            Assert.Contains("Thank you, we will be in touch.", browser.Submit(Fields()));
            // The server copy's subject is EmailSubject plus the topic.
            string serverMail = Assert.Single(Browser.Mails("Subject: Contact form: topic-" + token));
            Assert.Contains("To: forms@site.example", serverMail);
            // The body follows SortOrder, and Attachment appears with no value because no file was
            // sent.
            Assert.Matches("Topic: topic-" + token + "\r?\nName: " + token + "\r?\nEmail: " + token + "@example.org\r?\nAttachment: \r?\n", serverMail);
            Assert.Single(Browser.Mails("To: " + token + "@example.org"));
            // Exactly one record holds the token, with the field's attributes kept.
            Assert.Contains("<Topic SubjectLine=\"1\" EmailField=\"1\" SortOrder=\"1\">topic-" + token + "</Topic>", Assert.Single(Browser.Records(token)));

            browser.Get("Default.aspx?DocID=2");
            // Document 2 answers a submission with a script redirect to document 1 instead of the
            // thank-you text.
            Assert.Contains("location.href='/Default.aspx?DocID=1'", browser.Submit(Fields()));

            // the visitor's copy goes to one address at most, and an address that can't be read still completes
            foreach (string address in new[] { String.Format("{0}@a.example, {0}@b.example", token), "not an address" }) {
                browser.Get("Default.aspx");
                Dictionary<string, string> fields = Fields();
                fields["cmsForms_Email"] = address;
                Assert.Contains("Thank you, we will be in touch.", browser.Submit(fields));
            }
            // This checks only that the combined address was never mailed, while both submissions
            // still end in thanks.
            Assert.Empty(Browser.Mails(String.Format("To: {0}@a.example, {0}@b.example", token)));
        }

        [Fact]
        public void FilledHoneypotShowsTheFormAgainAndNothingIsMailedOrStored() {
            browser.Get("Default.aspx");
            Dictionary<string, string> fields = Fields();
            // Because the honeypot key is present, Submit does not add its own empty value.
            fields[browser.Honeypot()] = "robot";
            Assert.Contains("data-state=\"Entry\"", browser.Submit(fields));
            Assert.Empty(Browser.Mails(token));
            Assert.Empty(Browser.Records(token));
        }

        [Fact]
        public void StoreFailureShowsTheFormAgainWithTheValuesTyped() {
            // The copy lacks FormEditor/Name; the page then shows the general error, keeps the
            // typed values and stores no record.
            string path = Browser.WriteDocument(91, "Name", null);
            try {
                browser.Get("Default.aspx?DocID=91");
                string page = browser.Submit(Fields());
                Assert.Contains("General error processing your data.  Please contact your web administrator", page);
                Assert.Contains("value=\"" + token + "\"", page);
                Assert.Empty(Browser.Records(token));
            } finally {
                // The copy is deleted even when an assertion fails.
                File.Delete(path);
            }
        }

        [Fact]
        public void CaptchaOnPostRefusesAWrongWordThenTakesTheWordShown() {
            browser.Get("Default.aspx?DocID=3");
            Dictionary<string, string> fields = Fields();
            // Each CaptchaWord call fetches the script again, which draws a new word.
            fields["recaptcha_challenge_field"] = browser.CaptchaWord();
            fields["recaptcha_response_field"] = "wrong";
            string page = browser.Submit(fields);
            Assert.Contains("The words you typed did not match.", page);
            Assert.Contains("value=\"" + token + "\"", page);
            Assert.Empty(Browser.Mails(token));

            // The stub checks only that the challenge matches the response, ignoring case. So the
            // retry sets both to a fresh word read from the page that the failed post returned.
            fields["recaptcha_challenge_field"] = fields["recaptcha_response_field"] = browser.CaptchaWord();
            Assert.Contains("Thank you for your enquiry.", browser.Submit(fields));
            Assert.Single(Browser.Records(token));
        }

        [Fact]
        public void FileUploadIsStoredInTheFolderAndServedAtItsLink() {
            browser.Get("Default.aspx");
            Assert.Contains("Thank you", browser.Submit(Fields(), "note.txt", "bytes of " + token));
            // The record's Attachment holds the file's link, "/uploads/" followed by the new DocID
            // and "note.txt".
            string link = Regex.Match(Assert.Single(Browser.Records(token)), "<Attachment[^>]*>(/uploads/[0-9]+/note.txt)<").Groups[1].Value;
            Assert.Contains(link, Assert.Single(Browser.Mails("Subject: Contact form: topic-" + token)));
            // Fetching the link returns exactly the uploaded text.
            Assert.Equal("bytes of " + token, browser.Get(link));
        }

        [Fact]
        public void FileUploadWithoutAFolderShowsTheFormAgain() {
            // Document 92 has no FolderURL, and 93 points at "/nowhere", which is not in the
            // store. Each gives its own message.
            string[] paths = { Browser.WriteDocument(92, "FolderURL", null), Browser.WriteDocument(93, "FolderURL", "/nowhere") };
            try {
                browser.Get("Default.aspx?DocID=92");
                Assert.Contains("File attachments cannot be accepted at this time", browser.Submit(Fields(), "note.txt", "x"));
                browser.Get("Default.aspx?DocID=93");
                Assert.Contains("File upload directory is currently unavailable", browser.Submit(Fields(), "note.txt", "x"));
            } finally {
                Array.ForEach(paths, File.Delete);
            }
        }

        [Fact]
        public void ScriptSubmissionMailsStoresAndAnswersTrue() {
            browser.Get("Default.aspx?DocID=4");
            // The packaged data wraps the fields in Data and carries the honeypot as an empty
            // element for block 40.
            string data = String.Format("<Data><cmsForms_Name>{0}</cmsForms_Name><cmsForms_Email>{0}@example.org</cmsForms_Email><cmsFormS_Topic>topic-{0}</cmsFormS_Topic><{1}></{1}></Data>", token, browser.Honeypot());
            Assert.Contains("\"status\":true", browser.CallProcessComment(40, data));
            // The script path uses its own subject form, "Feedback: Topic:" followed by the value.
            Assert.Contains("To: forms@site.example", Assert.Single(Browser.Mails("Subject: Feedback: Topic:topic-" + token)));
            Assert.Single(Browser.Mails("To: " + token + "@example.org"));
            // In this record the value is wrapped in CDATA.
            Assert.Contains("<Name EmailField=\"1\" SortOrder=\"2\"><![CDATA[" + token + "]]></Name>", Assert.Single(Browser.Records(token)));
        }

        [Fact]
        public void ScriptSubmissionRefusesAFilledHoneypotAndAnUnknownSession() {
            browser.Get("Default.aspx?DocID=4");
            // A filled honeypot, and a new Browser that never fetched the page, both get
            // "raspberry".
            Assert.Contains("\"message\":\"raspberry\"", browser.CallProcessComment(40, String.Format("<Data><{0}>robot</{0}></Data>", browser.Honeypot())));
            Assert.Contains("\"message\":\"raspberry\"", new Browser().CallProcessComment(40, "<Data><cmsForms_Name>x</cmsForms_Name></Data>"));
        }

        [Fact]
        public void ScriptSubmissionChecksTheCaptcha() {
            string data = "<Data><cmsForms_Rating>5</cmsForms_Rating><{0}></{0}><Captcha><RecaptchaChallenge>{1}</RecaptchaChallenge><RecaptchaResponse>{2}</RecaptchaResponse></Captcha></Data>";
            browser.Get("Default.aspx?DocID=4");
            string word = browser.CaptchaWord();
            // Block 41 is the page's second form block, so its honeypot has index 1.
            Assert.Contains("\"status\":false,\"message\":\"The words you typed did not match.", browser.CallProcessComment(41, String.Format(data, browser.Honeypot(1), word, "wrong")));
            // The same word passes on the second call, because the stub keeps no record of issued
            // words.
            Assert.Contains("\"status\":true", browser.CallProcessComment(41, String.Format(data, browser.Honeypot(1), word, word)));
        }
    }
}
