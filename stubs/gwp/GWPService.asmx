<%@ WebService Language="C#" Class="GWPService" %>
// Stand-in for the maker's GWPService SOAP service (namespace and action of 003's proxy); the work is in App_Code/GWPStandIn.cs.
using System.Web.Services;
using System.Web.Services.Protocols;

[WebService(Namespace = "https://gwp.service.example")]
public class GWPService : WebService
{
    [WebMethod]
    [SoapDocumentMethod("https://gwp.service.example/fnExecuteCommand", RequestNamespace = "https://gwp.service.example", ResponseNamespace = "https://gwp.service.example")]
    public string fnExecuteCommand(string strObjectName, string strCommand, string strXMLParameters)
    {
        return GWPStandIn.fnExecuteCommand("gwp", strObjectName, strCommand, strXMLParameters);
    }
}
