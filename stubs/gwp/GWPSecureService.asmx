<%@ WebService Language="C#" Class="GWPSecureService" %>
// Stand-in for the maker's GWPSecureService SOAP service (namespace and action of 003's proxy); the work is in App_Code/GWPStandIn.cs.
using System.Web.Services;
using System.Web.Services.Protocols;

[WebService(Namespace = "https://secure.service.example/")]
public class GWPSecureService : WebService
{
    [WebMethod]
    [SoapDocumentMethod("https://secure.service.example/fnExecuteCommand", RequestNamespace = "https://secure.service.example/", ResponseNamespace = "https://secure.service.example/")]
    public string fnExecuteCommand(string strObjectName, string strCommand, string strXMLParameters)
    {
        return GWPStandIn.fnExecuteCommand("gwp", strObjectName, strCommand, strXMLParameters);
    }
}
