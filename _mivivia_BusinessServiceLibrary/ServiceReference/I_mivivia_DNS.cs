namespace _mivivia_BusinessServiceLibrary.ServiceReference {
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://torrotec.pl/iBusiness.DNS", ConfigurationName="ServiceReference.I_mivivia_DNS")]
    public interface I_mivivia_DNS
    {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://torrotec.pl/iBusiness.DNS/I_mivivia_DNS/MakeOprXml_test", ReplyAction="http://torrotec.pl/iBusiness.DNS/I_mivivia_DNS/MakeOprXml_testResponse")]
        string MakeOprXml_test(string aParams);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://torrotec.pl/iBusiness.DNS/I_mivivia_DNS/GetDNSList", ReplyAction="http://torrotec.pl/iBusiness.DNS/I_mivivia_DNS/GetDNSListResponse")]
        byte[] GetDNSList(string UUID, ParamRecord[] Params);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://torrotec.pl/iBusiness.DNS/I_mivivia_DNS/RegisterUserAndPhone", ReplyAction="http://torrotec.pl/iBusiness.DNS/I_mivivia_DNS/RegisterUserAndPhoneResponse")]
        byte[] RegisterUserAndPhone(RegisterUserAndPhoneInfo RegisterUserAndPhoneInfo);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://torrotec.pl/iBusiness.DNS/I_mivivia_DNS/RegisterPushNotificationId", ReplyAction="http://torrotec.pl/iBusiness.DNS/I_mivivia_DNS/RegisterPushNotificationIdResponse")]
        byte[] RegisterPushNotificationId(LoginInfo LoginInfo);

        [System.ServiceModel.OperationContractAttribute(Action="http://torrotec.pl/iBusiness.DNS/I_mivivia_DNS/SendNotifications", ReplyAction="http://torrotec.pl/iBusiness.DNS/I_mivivia_DNS/SendNotificationsResponse")]
        byte[] SendNotifications(Notification[] Notifications, string ProductId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://torrotec.pl/iBusiness.DNS/I_mivivia_DNS/GetPhoneStatus", ReplyAction="http://torrotec.pl/iBusiness.DNS/I_mivivia_DNS/GetPhoneStatusResponse")]
        byte[] GetPhoneStatus(LoginInfo LoginInfo);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://torrotec.pl/iBusiness.DNS/I_mivivia_DNS/RegisterIBusinessConnector", ReplyAction="http://torrotec.pl/iBusiness.DNS/I_mivivia_DNS/RegisterIBusinessConnectorResponse")]
        string RegisterIBusinessConnector(
                    string ServerName, 
                    string DataBaseName, 
                    string SourceType, 
                    string SourceIdentifier, 
                    string Identifier, 
                    string AdminEmail, 
                    string IISUrl, 
                    string HostName, 
                    string aVersion);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://torrotec.pl/iBusiness.DNS/I_mivivia_DNS/MakeOprTunelCheck", ReplyAction="http://torrotec.pl/iBusiness.DNS/I_mivivia_DNS/MakeOprTunelCheckResponse")]
        uMakeOprTunelUtilsMakeOprTunelItem MakeOprTunelCheck(string aSourceIdent, string aSourceType, uMakeOprTunelUtilsMakeOprTunelItem aMakeOprTunelItemResult);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://torrotec.pl/iBusiness.DNS/I_mivivia_DNS/GetPushNotifications", ReplyAction="http://torrotec.pl/iBusiness.DNS/I_mivivia_DNS/GetPushNotificationsResponse")]
        byte[] GetPushNotifications(string UUID, ParamRecord[] Params);
    }
}
