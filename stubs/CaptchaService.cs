// Stand-in for the captcha service, which can't be had here, served at captcha.ashx (web.config).
// GET ?k=PUBLICKEY: a script that writes the widget, a new random word shown to the visitor and carried in
// recaptcha_challenge_field, and the input recaptcha_response_field.
// POST privatekey, remoteip, challenge, response: "true" only when the response is the challenge's word
// and the private key is the one in the appSetting CaptchaPrivateKey, else "false" and the reason.
namespace SyvoLor.Stubs {
    using System;
    using System.Configuration;
    using System.Web;

    public class CaptchaService : IHttpHandler {
        private static readonly string[] words = { "harbor", "meadow", "lantern", "pebble", "thistle", "copper", "falcon", "orchard" };
        private static readonly Random random = new Random();

        public bool IsReusable {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context) {
            context.Response.ContentType = "text/plain";
            if (context.Request.HttpMethod == "POST") {
                bool keyOK = context.Request.Form["privatekey"] == ConfigurationManager.AppSettings["CaptchaPrivateKey"];
                bool wordOK = !String.IsNullOrEmpty(context.Request.Form["challenge"]) && String.Equals(context.Request.Form["challenge"], context.Request.Form["response"], StringComparison.OrdinalIgnoreCase);
                context.Response.Write(keyOK && wordOK ? "true" : keyOK ? "false\nincorrect-captcha-sol" : "false\ninvalid-site-private-key");
                return;
            }
            string word;
            lock (random) word = words[random.Next(words.Length)] + random.Next(100, 1000);
            context.Response.ContentType = "text/javascript";
            context.Response.Write(String.Format("document.write('<span class=\"recaptcha_word\">Type the word: <b>{0}</b></span> <input type=\"hidden\" name=\"recaptcha_challenge_field\" value=\"{0}\"/><input type=\"text\" name=\"recaptcha_response_field\" autocomplete=\"off\"/>');", word));
        }
    }
}
