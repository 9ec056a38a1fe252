namespace CommunicationLayer_GWPAuth.GWPSecureService {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.9032.0")]
    public delegate void fnExecuteCommandCompletedEventHandler(object sender, fnExecuteCommandCompletedEventArgs e);
}
