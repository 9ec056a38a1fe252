using Microsoft.Exchange.WebServices.Data;
using System;
using System.Collections;
using System.Net;
using System.Net.WebSockets;

namespace KHelperFunctions
{
  public class MailClient
  {
    private string strServerUrl;

    /// <summary>
    /// Set Exchange User name (including domain)
    /// </summary>
    private string strUsername;

    /// <summary>
    /// Set Exchange Password
    /// </summary>
    private string strPassword;

    /// <summary>
    /// Set message body
    /// </summary>
    private string strBody;

    /// <summary>
    /// The subject of the mail.
    /// </summary>
    private string strSubject;

    /// <summary>
    /// The type of body.
    /// </summary>
    private BodyType enumBodyType;

    /// <summary>
    /// Whether to save the email in sent items.
    /// </summary>
    private bool bSaveInSentItems;

    /// <summary>
    ///String array of message recipients.
    /// </summary>
    private ArrayList arrRecipients = new ArrayList();

    /// <summary>
    /// The string array of CC recipients.
    /// </summary>
    private ArrayList arrCCRecipients = new ArrayList();

    /// <summary>
    /// The string array of Bcc recipients.
    /// </summary>
    private ArrayList arrBccRecipients = new ArrayList();

    /// <summary>
    /// The string array of attachments.
    /// </summary>
    private ArrayList arrAttachments = new ArrayList();

    private string strError = "";

    /// <summary>
    /// Initializes a new instance of the MailClient class.
    /// </summary>
    public MailClient()
    {
      strServerUrl = "";
      strUsername  = "";
      strPassword  = "";
      strBody      = "";
      strSubject   = "";
      arrRecipients.Clear();
      arrCCRecipients.Clear();
      arrBccRecipients.Clear();
      arrAttachments.Clear();
      strError           = "";
      bSaveInSentItems   = true;
      enumBodyType       = BodyType.Text;
    }

    #region public methods

    public string ServerUrl
    {
      get { return strServerUrl; }
      set { strServerUrl = value; }
    }

    /// <summary>
    /// Gets or sets username to authenticate with the Exchange server.
    /// </summary>
    public string Username
    {
      get { return strUsername; }
      set { strUsername = value; }
    }

    /// <summary>
    /// Gets or sets password to authenticate with the Exchange server.
    /// </summary>
    public string Password
    {
      get { return strPassword; }
      set { strPassword = value; }
    }

    /// <summary>
    /// Gets or sets message body.
    /// </summary>
    public string Body
    {
      get { return strBody; }
      set { strBody = value; }
    }

    /// <summary>
    /// Gets or sets the subject of the mail message.
    /// </summary>
    public string Subject
    {
      get { return strSubject; }
      set { strSubject = value; }
    }

    /// <summary>
    /// Gets or sets message recipient(s).
    /// </summary>
    public ArrayList Recipients
    {
      get { return arrRecipients; }
      set { arrRecipients = value; }
    }

    /// <summary>
    /// The Cc recipients.
    /// </summary>
    public ArrayList CcRecipients
    {
      get { return arrCCRecipients; }
      set { arrCCRecipients = value; }
    }

    /// <summary>
    /// The Bcc recipients.
    /// </summary>
    public ArrayList BccRecipients
    {
      get { return arrBccRecipients; }
      set { arrBccRecipients = value; }
    }

    /// <summary>
    /// Gets or sets attachments to the mail message.
    /// </summary>
    public ArrayList Attachments
    {
      get { return arrAttachments; }
      set { arrAttachments = value; }
    }

    /// <summary>
    /// Gets or sets the type of the message body.
    /// </summary>
    public BodyType BodyType
    {
      get { return enumBodyType; }
      set { enumBodyType = value; }
    }

    /// <summary>
    /// Gets or sets whether to save message in sent items.
    /// </summary>
    public bool SaveInSentItems
    {
      get { return bSaveInSentItems; }
      set { bSaveInSentItems = value; }
    }
    public string Error
    {
      get { return strError; }
      set { strError = value; }
    }
    private static bool RedirectionUrlValidationCallback(String redirectionUrl)
    {
      bool result = false;
      Uri exchangeWebServicesRedirectionUri = new Uri(redirectionUrl);
      if (exchangeWebServicesRedirectionUri.Scheme == "https")
      {
        result = true;
      }
      return result;
    }

    private static bool CertificateValidationCallBack(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
    {
      KHelper.fnCaptureInfoToLogs("Checking for SSL Policy errors");
      if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
      {
        KHelper.fnCaptureInfoToLogs("No SSL Policy Errors");
        return true;
      }
      else if ((sslPolicyErrors & System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors) != 0
        && (sslPolicyErrors & System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch) == 0)
      {
        KHelper.fnCaptureInfoToLogs("Found SSL Policy Errors. Now evaluating all the errors in the chain");
        if (chain != null && chain.ChainStatus != null)
        {
          var errorNumberInLoop = 1;
          foreach (var chainStatus in chain.ChainStatus)
          {
            KHelper.fnCaptureInfoToLogs("SSL Policy Error #" + errorNumberInLoop.ToString() + ": " + chainStatus.StatusInformation);
            if ((certificate.Subject == certificate.Issuer) && (chainStatus.Status == System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.UntrustedRoot))
            {
              KHelper.fnCaptureInfoToLogs("The certificate is self signed, so we will ignore this and continue");
            }
            else
            {
              if (chainStatus.Status != System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.NoError)
              {
                KHelper.fnCaptureInfoToLogs("Since we have found a error, we will fail the SSL Policy acceptance");
                return false;
              }
            }
            errorNumberInLoop++;
          }
        }
        KHelper.fnCaptureInfoToLogs("The SSL Policy is acceptable, so we can proceed with trying to send the email");
        return true;
      }
      else
      {
        KHelper.fnCaptureInfoToLogs("There is some SSL policy error, but not able to capture it. Hence returning false");
        return false;
      }
    }

    /// <summary>
    /// Sends the mail message.
    /// </summary>
    /// <returns>Returns 0 for success (message successfully sent).</returns>
    public int SendMail()
    {
      strError = "";
      ExchangeService service = null;
      EmailMessage emailMessage = null;

      int nReturnValue = 0;
      try
      {
        ServicePointManager.ServerCertificateValidationCallback = CertificateValidationCallBack;
        ServicePointManager.SecurityProtocol |= CommonFunction.fnGetSupportedTLSSettings();
       
        if (strUsername.Length == 0)
        {
          this.strError = "No username supplied";
          return -1;
        }
        if (strPassword.Length == 0)
        {
          this.strError = "No password supplied";
          return 550;
        }

        bool successfullySentEmailWithEarlierEWSVersion = false;

        try
        {
          KHelper.fnCaptureInfoToLogs("Attempt sending the email using the Exchange2007 Protocol");
          service                   = new ExchangeService(ExchangeVersion.Exchange2007_SP1);
          service.Credentials       = new WebCredentials(strUsername, strPassword);

          if (strServerUrl.Length == 0)
          {
            this.strError = "No server url supplied";
            return -1;
          }
          service.Url               = new Uri(strServerUrl);
          fnSetCredentialsAndProxy(service);

          if (arrRecipients.Count == 0 && arrBccRecipients.Count == 0 && arrCCRecipients.Count == 0)
          {
            this.strError = "No recipients supplied";
            return -1;
          }

          emailMessage = new EmailMessage(service);

          for (int loop = 0; loop < arrRecipients.Count; loop++)
          {
            string _to = (string)arrRecipients[loop];
            emailMessage.ToRecipients.Add(_to);
          }

          for (int loop = 0; loop < arrCCRecipients.Count; loop++)
          {
            string _toCC = (string)arrCCRecipients[loop];
            emailMessage.CcRecipients.Add(_toCC);
          }

          for (int loop = 0; loop < arrBccRecipients.Count; loop++)
          {
            string _toBcc = (string)arrBccRecipients[loop];
            emailMessage.BccRecipients.Add(_toBcc);
          }

          emailMessage.Subject        = strSubject;

          for (int loop = 0; loop < arrAttachments.Count; loop++)
          {
            String _file = (String)arrAttachments[loop];
            emailMessage.Attachments.AddFileAttachment(_file);
          }
          emailMessage.Body           = new MessageBody(enumBodyType, strBody);
          if (bSaveInSentItems)
          {
            emailMessage.SendAndSaveCopy();
          }
          else
          {
            emailMessage.Send();
          }
          successfullySentEmailWithEarlierEWSVersion = true;
        }
        catch(System.Exception) {
          KHelper.fnCaptureInfoToLogs("Unable to send the email using Exchange Protocol 2007 will attempt with 2010");
        }

        if (!successfullySentEmailWithEarlierEWSVersion)
        {
          KHelper.fnCaptureInfoToLogs("Attempt sending the email using the Exchange2010 Protocol");
          service = new ExchangeService(ExchangeVersion.Exchange2010_SP1);
          service.Credentials = new WebCredentials(strUsername, strPassword);

          if (strServerUrl.Length == 0)
          {
            this.strError = "No server url supplied";
            return -1;
          }
          service.Url = new Uri(strServerUrl);

          if (arrRecipients.Count == 0 && arrBccRecipients.Count == 0 && arrCCRecipients.Count == 0)
          {
            this.strError = "No recipients supplied";
            return -1;
          }

          emailMessage = new EmailMessage(service);

          for (int loop = 0; loop < arrRecipients.Count; loop++)
          {
            string _to = (string)arrRecipients[loop];
            emailMessage.ToRecipients.Add(_to);
          }

          for (int loop = 0; loop < arrCCRecipients.Count; loop++)
          {
            string _toCC = (string)arrCCRecipients[loop];
            emailMessage.CcRecipients.Add(_toCC);
          }

          for (int loop = 0; loop < arrBccRecipients.Count; loop++)
          {
            string _toBcc = (string)arrBccRecipients[loop];
            emailMessage.BccRecipients.Add(_toBcc);
          }

          emailMessage.Subject = strSubject;

          for (int loop = 0; loop < arrAttachments.Count; loop++)
          {
            String _file = (String)arrAttachments[loop];
            emailMessage.Attachments.AddFileAttachment(_file);
          }
          emailMessage.Body = new MessageBody(enumBodyType, strBody);
          if (bSaveInSentItems)
          {
            emailMessage.SendAndSaveCopy();
          }
          else
          {
            emailMessage.Send();
          }
        }
      }
      catch (System.Exception ex)
      {
        KHelper.fnCaptureInfoToLogs("Failed sending email: " + ex.Message);
        this.strError = ex.Message;
        nReturnValue = -1;
      }
      finally
      {
        service        = null;
        emailMessage   = null;
      }

      return nReturnValue;
    }

    public int fnSetCredentialsAndProxy(ExchangeService objService)
    {
      int _function = 0;
      try
      {
        // Get the system default web proxy information object
        IWebProxy proxy = WebRequest.GetSystemWebProxy();

        // Access the webproxy object URI
        Uri uriProxyChecked = objService.Url;
        Uri proxyCheckResult = proxy.GetProxy(uriProxyChecked);

        // If a proxy uri is being reported, use the Ewsproxy object to add network
        // credentials and add proxy
        if (uriProxyChecked != proxyCheckResult)
        {
          // Set credentials, this uses the default network credentials of the
          // currently logged-in user. If you want to alter credentials, use the
          // Credentials object's GetCredential method accordingly.
          proxy.Credentials = CredentialCache.DefaultNetworkCredentials;

          // Plug in our proxy new object into the service object Webproxy property
          objService.WebProxy = proxy;

          // disable the 100-continue expectation
          ServicePointManager.Expect100Continue = false;
        }
        else
        {
          // If proxy not being reported properly, clear webproxy to null
          try
          {
          }
          finally
          {
            objService.WebProxy = null;
          }
        }

        // Disable the 100-continue expectation
        ServicePointManager.Expect100Continue = false;
      }
      catch { _function = -1; }

      return _function;
    }

    #endregion
  }
}
