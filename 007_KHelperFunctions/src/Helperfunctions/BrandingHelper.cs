/*
 * Serializable holder for branding images: corporate, add-in and login-page logos and portal
 * background.
 */
using Newtonsoft.Json;

namespace KHelperFunctions
{
  [System.Serializable()]
  public class Branding
  {
    public string corporate_logo { get; set; }
    public string addin_logo { get; set; }
    public string login_page_logo { get; set; }

    public string portal_background_image { get; set; }
  }
}
