/*
 * Collects two alert texts in a placeholder map, then mails them to each realm administrator who
 * has an e-mail address, using a template chosen by that administrator's language. Send queries
 * the administrators and fills one shared log buffer as each mail is handed to the mail sender,
 * then logs the buffer at the end. If no administrator qualifies, the placeholder texts are logged
 * as an error instead. Call the AddMessage methods before Send, since each mail item is built from
 * the map at send time.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using CALBEREL.Atlas.MessageStore.MailTemplates;
using CALBEREL.Atlas.User;

namespace CALBEREL.Atlas.Federation
{
  internal class EMailNotification
  {  
    /// <summary>
    /// Both keys exist from construction, so the map passed to each template always holds both
    /// keys, with an empty string until set.
    /// </summary>
    private readonly Dictionary<string, string> m_placeHolder;        
    /// <summary>
    /// Reused across Send calls; it is cleared at the start of each sending pass so earlier
    /// recipients do not accumulate.
    /// </summary>
    private readonly StringBuilder m_msgSuccessfullySendMails;
        
    private const string EMailTemplateFileName = "FedAdminAlert";
    private const string KeyCertificate = "XP_FED_CERTIFICATE";
    private const string KeyNetworkInterface = "XP_FED_NETWORK";


    public EMailNotification()
    {
      m_placeHolder = new Dictionary<string, string> 
      {
        { KeyCertificate, string.Empty }, 
        { KeyNetworkInterface, string.Empty }
      };
      m_msgSuccessfullySendMails = new StringBuilder();
    }
        
    public void AddMessageCertificate(string a_message)
    {
      // The indexer assignment overwrites any earlier text for this key, so only the last message
      // per key is mailed.
      m_placeHolder[KeyCertificate] = a_message;
    }
        
    public void AddMessageNetworkInterface(string a_message)
    {
      m_placeHolder[KeyNetworkInterface] = a_message;
    }
        
    public void Send()
    {
      try
      {
        List<ATAdministrator> admins;
        if (!TryGetAdminsWithEMail(out admins))
        {
          LogErrorMsg("No admins with eMails found to send Federation notification!");
          return;
        }

        InitSuccessfullySendMailsLogMsg();
        // Each admin is handled inside its own try block in SendMailToAdmin, so one failing admin
        // does not stop the rest.
        admins.ForEach(SendMailToAdmin);
        LogSuccessfullySendMails();
      }
      catch (Exception e)
      {
        Log.Common.ERROR(()=> e);
      }
    }
        
    private bool TryGetAdminsWithEMail(out List<ATAdministrator> a_admins)
    {
      a_admins = null;
      try
      {
        // Keeps admins with a non-empty address whose role flags contain every bit of
        // AtAdminRealm; other role bits may also be set.
        a_admins = FederationManagerServices.UserManager.AdminQueryAll().Where(a_admin=> 
          ((!string.IsNullOrEmpty(a_admin.EMail)) && ((a_admin.AdminRole & ATAdministratorRole.AtAdminRealm) == ATAdministratorRole.AtAdminRealm))).ToList();
      }
      catch (Exception e)
      {
        Log.Common.ERROR(()=> e);
      }
      // False both when the query threw, leaving the list null, and when no admin matched.
      return (a_admins != null) && (a_admins.Count > 0);
    }

    private void LogErrorMsg(string a_errorExplanation)
    {
      StringBuilder msg = new StringBuilder(a_errorExplanation);
      msg.AppendLine();
      msg.AppendLine("ErrorMessages:");
      msg.AppendLine();
      foreach (var placeHolder in m_placeHolder)
      {
        // One line per placeholder, for example "-> XP_FED_NETWORK: <text>", so the undelivered
        // alert texts still reach the log.
        msg.AppendFormat("-> {0}: {1}", placeHolder.Key, placeHolder.Value);
        msg.AppendLine();
      }
      Log.Common.ERROR(()=> msg);
    }

    private void InitSuccessfullySendMailsLogMsg()
    {
      m_msgSuccessfullySendMails.Clear();
      m_msgSuccessfullySendMails.AppendLine("EMail notification send successfully to the following admins:");
    }

    private void SendMailToAdmin(ATAdministrator a_admin)
    {
      try
      {
        MailTemplate template;
        if (!TryCreateMailTemplate(a_admin, out template))
        {
          LogErrorMsg("Federation EMail can not be send to '" + a_admin.EMail + "', because the mailtemplate was not found.");
          return;
        }

        FederationManagerServices.MessageStoreMailSender.SendEmailAsync(CreateMailItem(template, a_admin));
        // Reached only if the send call returned without throwing, so only those admins are listed
        // in the success log.
        AddNotifiedAdminToLogMsg(a_admin);
      }
      catch (Exception e)
      {
        Log.Common.ERROR(()=> e);
      }
    }

    private bool TryCreateMailTemplate(ATAdministrator a_admin, out MailTemplate a_template)
    {
      // A new loader is built and reloaded for every admin, so each mail uses a freshly loaded
      // template.
      var templateLoader = new MailTemplateLoader(EMailTemplateFileName);
      templateLoader.Reload();
      a_template = templateLoader.GetTemplate(GetUserLanguage(a_admin.ObjectGuid));
      return a_template != null;
    }

    private string GetUserLanguage(ATGuid a_adminId)
    {
      try
      {
        return FederationManagerServices.UserLanguageManager.GetUserLanguage(a_adminId);
      }
      catch (Exception e)
      {
        Log.Common.ERROR(()=> e);
      }
      // Fallback used only when the language lookup throws; a value returned by the lookup is
      // passed on unchanged.
      return "en";
    }

    private MailItem CreateMailItem(MailTemplate a_template, ATAdministrator a_admin)
    {
      // The template fills its placeholders from the shared map; only the recipient differs per
      // admin.
      var mailItem = a_template.CreateMailItem(m_placeHolder);
      mailItem.To = a_admin.EMail;
      return mailItem;
    }

    private void AddNotifiedAdminToLogMsg(ATAdministrator a_admin)
    {
      m_msgSuccessfullySendMails.AppendLine("-> " + a_admin.EMail);
    }

    private void LogSuccessfullySendMails()
    {
      Log.Common.INFO(()=> m_msgSuccessfullySendMails);
    }
  }
}
