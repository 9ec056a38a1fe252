/*
 * Plain data classes for a reseller corporation's settings: identity, keys and service
 * credentials, SMTP connection details, its domains, and the selected policies. Each policy
 * carries a category, title, description and regex.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;


namespace KHelperFunctions
{
  public class ResellerCorpConfig
  {
    public string strIdentity { get; set; }
    public string strGSGKey { get; set; }
    public string corpId { get; set; }

    public string strServiceIdentityUsername { get; set; }

    public string strServiceIdentityPassword { get; set; }

    //for smtp
    public string smtpserver { get; set; }
    /// <summary>
    /// Range only declares the 1 to 1024 bound; it takes effect only where a data-annotations
    /// validator is run.
    /// </summary>
    [Range(1, 1024)]
    public int smtpport { get; set; }
    public string smtploginid { get; set; }
    public string smtp_secured_password { get; set; }
    public int nSMTPPasswordPresent { get; set; }
    public bool smtpissecured { get; set; }
    public bool smtp_allow_sending_emails_only_by_tls { get; set; }

    //other config
    public List<CorpDomain> lstCorpDomains { get; set; }

    public List<AIPolicies> lstSelectedPolicies { get; set; }

  }

  public class AIPolicies
  {
    public string pcategory { get; set; }
    public string ptitle { get; set; }
    public string pdescription { get; set; }
    /// <summary>
    /// The pattern is held as a plain string; nothing here compiles or checks it.
    /// </summary>
    public string pregex { get; set; }
    public string supported_ai_policies_id { get; set; }
  }
}
