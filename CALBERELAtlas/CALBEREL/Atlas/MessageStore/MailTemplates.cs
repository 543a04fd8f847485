/*
 * Loads per-language mail templates from XML files and turns one into a mail by replacing %KEY%
 * placeholders in subject and body. A MailTemplateLoader finds nothing until Reload has run.
 * GetTemplate falls back to English, and CreateMailItem leaves To unset for the caller to fill.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Linq;
using CALBEREL.Atlas.MessageStore.MailTemplates;

namespace CALBEREL.Atlas.MessageStore
{
    /// <summary>The server's mail sender.</summary>
    public interface IMessageStoreMailSender
    {
        Task SendEmailAsync(MailItem a_mail);
    }
}

namespace CALBEREL.Atlas.MessageStore.MailTemplates
{
    public class MailItem
    {
        public string To { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
    }

    /// <summary>A mail text with %KEY% placeholders.</summary>
    public class MailTemplate
    {
        public MailTemplate(string a_subject, string a_body)
        {
            Subject = a_subject;
            Body = a_body;
        }

        public string Subject { get; }
        public string Body { get; }

        public MailItem CreateMailItem(Dictionary<string, string> a_placeHolders)
        {
            string subject = Subject, body = Body;
            // Pairs are applied one after another in dictionary order, so a value that itself
            // contains %OTHER% is replaced too if OTHER comes later. For example, {NAME: "X"}
            // turns "Hi %NAME%" into "Hi X". Keys match case-sensitively.
            foreach (KeyValuePair<string, string> placeHolder in a_placeHolders)
            {
                subject = subject.Replace("%" + placeHolder.Key + "%", placeHolder.Value);
                body = body.Replace("%" + placeHolder.Key + "%", placeHolder.Value);
            }
            return new MailItem { Subject = subject, Body = body };
        }
    }

    /// <summary>
    /// Loads the mail templates of one name: files "&lt;name&gt;.&lt;language&gt;.xml" in <see cref="TemplateDirectory"/>,
    /// each &lt;MailTemplate&gt;&lt;Subject/&gt;&lt;Body/&gt;&lt;/MailTemplate&gt;.
    /// </summary>
    public class MailTemplateLoader
    {
        public static string TemplateDirectory { get; set; } = Path.Combine(Path.GetDirectoryName(typeof(MailTemplateLoader).Assembly.Location), "MailTemplates");

        private readonly string m_name;
        private readonly Dictionary<string, MailTemplate> m_templates = new Dictionary<string, MailTemplate>();

        public MailTemplateLoader(string a_name) { m_name = a_name; }

        public void Reload()
        {
            // The old set is cleared first, so if a file fails to load (XDocument.Load throws on
            // malformed XML), only the templates read before it remain.
            m_templates.Clear();
            if (!Directory.Exists(TemplateDirectory)) { return; }
            foreach (string file in Directory.GetFiles(TemplateDirectory, m_name + ".*.xml"))
            {
                // The language is whatever follows "<name>." in the file name: for the name
                // "Welcome", "Welcome.de.xml" gives "de" and "Welcome.en.us.xml" gives "en.us".
                string language = Path.GetFileNameWithoutExtension(file).Substring(m_name.Length + 1);
                XElement root = XDocument.Load(file).Root;
                // Keys are lower-cased, so files for "DE" and "de" overwrite each other. A missing
                // Subject or Body element becomes an empty string.
                m_templates[language.ToLowerInvariant()] = new MailTemplate((string)root.Element("Subject") ?? string.Empty, (string)root.Element("Body") ?? string.Empty);
            }
        }

        /// <summary>The template in a_language, else the English one; null when neither exists.</summary>
        public MailTemplate GetTemplate(string a_language)
        {
            if (a_language != null && m_templates.TryGetValue(a_language.ToLowerInvariant(), out MailTemplate template)) { return template; }
            // English must be stored under exactly "en"; a file named "<name>.EN.xml" also lands
            // there after lower-casing.
            return m_templates.TryGetValue("en", out template) ? template : null;
        }
    }
}
