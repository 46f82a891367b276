namespace _mivivia_BusinessServiceLibrary.ServiceReference {
    using System;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class I_mivivia_DNSClient : System.ServiceModel.ClientBase<I_mivivia_DNS> {
        
        public I_mivivia_DNSClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public string RegisterIBusinessConnector(string ServerName, string DataBaseName, string SourceType, string SourceIdentifier, string Identifier, string AdminEmail, string IISUrl, string HostName, string aVersion) {
            return base.Channel.RegisterIBusinessConnector(ServerName, DataBaseName, SourceType, SourceIdentifier, Identifier, AdminEmail, IISUrl, HostName, aVersion);
        }
        
        public uMakeOprTunelUtilsMakeOprTunelItem MakeOprTunelCheck(string aSourceIdent, string aSourceType, uMakeOprTunelUtilsMakeOprTunelItem aMakeOprTunelItemResult) {
            return base.Channel.MakeOprTunelCheck(aSourceIdent, aSourceType, aMakeOprTunelItemResult);
        }
    }
}
