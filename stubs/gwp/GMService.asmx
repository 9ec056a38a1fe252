<%@ WebService Language="C#" Class="GMService" %>
// Stand-in for the maker's GMService SOAP service (namespace and action of 003's proxy); the work is in App_Code/GWPStandIn.cs.
using System.Web.Services;
using System.Web.Services.Protocols;

[WebService(Namespace = "https://gms.service.example/")]
public class GMService : WebService
{
    [WebMethod]
    [SoapDocumentMethod("https://gms.service.example/fnExecuteCommand", RequestNamespace = "https://gms.service.example/", ResponseNamespace = "https://gms.service.example/")]
    public string fnExecuteCommand(string strObjectName, string strCommand, string strXMLParameters)
    {
        return GWPStandIn.fnExecuteCommand("gms", strObjectName, strCommand, strXMLParameters);
    }
}
