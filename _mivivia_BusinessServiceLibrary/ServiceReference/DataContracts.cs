namespace _mivivia_BusinessServiceLibrary.ServiceReference {
    using System.Runtime.Serialization;
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="RegisterUserAndPhoneInfo", Namespace="http://torrotec.pl/iBusiness.DNS")]
    public class RegisterUserAndPhoneInfo : object {
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="LoginInfo", Namespace="http://torrotec.pl/iBusiness.DNS")]
    public class LoginInfo : object {
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="Notification", Namespace="http://torrotec.pl/iBusiness.DNS")]
    public class Notification : object {
    }
    
    /// <summary>
    /// One operation of the tunnel: its packed name and input as handed out by the directory
    /// service, and the packed result the connector sends back.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="uMakeOprTunelUtilsMakeOprTunelItem", Namespace="http://torrotec.pl/iBusiness.DNS")]
    public class uMakeOprTunelUtilsMakeOprTunelItem : object {
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string OperatrionInput { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string OperatrionName { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string OperatrionResult { get; set; }
    }
}
