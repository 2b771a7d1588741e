using System.Diagnostics;
using System.Xml.Serialization;
using System;
using System.Web.Services.Protocols;
using System.Xml;
using Freeway.Clients.SoapWebReference;
using System.Web.Services;
using System.ComponentModel;


[System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.1590.0")]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Web.Services.WebServiceBindingAttribute(Name="CardStorServiceSoap", Namespace="http://cardstor.example/")]
public class CardStorService : System.Web.Services.Protocols.SoapHttpClientProtocol {
    private System.Threading.SendOrPostCallback SubmitOperationCompleted;
    
    public CardStorService() {
        this.Url = "http://cs.dev.example/CardStor/CardStorService.asmx";
    }
    
    public event SubmitCompletedEventHandler SubmitCompleted;
    
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://cardstor.example/Submit", RequestNamespace="http://cardstor.example/", ResponseNamespace="http://cardstor.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    public CardStorResponse Submit(CardStorRequest request) {
        object[] results = this.Invoke("Submit", new object[] {
                    request});
        return ((CardStorResponse)(results[0]));
    }
    
    public System.IAsyncResult BeginSubmit(CardStorRequest request, System.AsyncCallback callback, object asyncState) {
        return this.BeginInvoke("Submit", new object[] {
                    request}, callback, asyncState);
    }
    
    public CardStorResponse EndSubmit(System.IAsyncResult asyncResult) {
        object[] results = this.EndInvoke(asyncResult);
        return ((CardStorResponse)(results[0]));
    }
    
    public void SubmitAsync(CardStorRequest request) {
        this.SubmitAsync(request, null);
    }
    
    public void SubmitAsync(CardStorRequest request, object userState) {
        if ((this.SubmitOperationCompleted == null)) {
            this.SubmitOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSubmitOperationCompleted);
        }
        this.InvokeAsync("Submit", new object[] {
                    request}, this.SubmitOperationCompleted, userState);
    }
    
    private void OnSubmitOperationCompleted(object arg) {
        if ((this.SubmitCompleted != null)) {
            System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
            this.SubmitCompleted(this, new SubmitCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
        }
    }
    
    public new void CancelAsync(object userState) {
        base.CancelAsync(userState);
    }
}

#pragma warning disable 1591

[System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.1590.0")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://cardstor.example/")]
public class CardStorRequest {
    
    private System.Xml.XmlElement[] anyField;
    
    private ClientMetadata clientMetadataField;
    
    private string clientIdField;
    
    private string storeIdField;
    
    private string terminalIdField;
    
    private string esKeyField;
    
    private string dynExpField;
    
    private string typeField;
    
    private string operationField;
    
    private string tokenField;
    
    private Card cardField;
    
    private Pos posField;
    
    private string posDataField;
    
    private string referenceTokenTypeField;
    
    private string referenceTokenField;
    
    [System.Xml.Serialization.XmlAnyElementAttribute()]
    public System.Xml.XmlElement[] Any {
        get {
            return this.anyField;
        }
        set {
            this.anyField = value;
        }
    }
    
    public ClientMetadata clientMetadata {
        get {
            return this.clientMetadataField;
        }
        set {
            this.clientMetadataField = value;
        }
    }
    
    public string clientId {
        get {
            return this.clientIdField;
        }
        set {
            this.clientIdField = value;
        }
    }
    
    public string storeId {
        get {
            return this.storeIdField;
        }
        set {
            this.storeIdField = value;
        }
    }
    
    public string terminalId {
        get {
            return this.terminalIdField;
        }
        set {
            this.terminalIdField = value;
        }
    }
    
    public string esKey {
        get {
            return this.esKeyField;
        }
        set {
            this.esKeyField = value;
        }
    }
    
    public string dynExp {
        get {
            return this.dynExpField;
        }
        set {
            this.dynExpField = value;
        }
    }
    
    public string type {
        get {
            return this.typeField;
        }
        set {
            this.typeField = value;
        }
    }
    
    public string operation {
        get {
            return this.operationField;
        }
        set {
            this.operationField = value;
        }
    }
    
    public string token {
        get {
            return this.tokenField;
        }
        set {
            this.tokenField = value;
        }
    }
    
    public Card card {
        get {
            return this.cardField;
        }
        set {
            this.cardField = value;
        }
    }
    
    public Pos pos {
        get {
            return this.posField;
        }
        set {
            this.posField = value;
        }
    }
    
    public string posData {
        get {
            return this.posDataField;
        }
        set {
            this.posDataField = value;
        }
    }
    
    public string referenceTokenType {
        get {
            return this.referenceTokenTypeField;
        }
        set {
            this.referenceTokenTypeField = value;
        }
    }
    
    public string referenceToken {
        get {
            return this.referenceTokenField;
        }
        set {
            this.referenceTokenField = value;
        }
    }
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.1590.0")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://cardstor.example/")]
public class CardStorResponse {
    
    private System.Xml.XmlElement[] anyField;
    
    private string requestIdField;
    
    private string reasonCodeField;
    
    private string responseMessageField;
    
    private string decisionField;
    
    private TokenInformation tokenInformationField;
    
    private string[] invalidFieldsField;
    
    private string[] missingFieldsField;
    
    private string referenceTokenField;
    
    [System.Xml.Serialization.XmlAnyElementAttribute()]
    public System.Xml.XmlElement[] Any {
        get {
            return this.anyField;
        }
        set {
            this.anyField = value;
        }
    }
    
    public string requestId {
        get {
            return this.requestIdField;
        }
        set {
            this.requestIdField = value;
        }
    }
    
    [System.Xml.Serialization.XmlElementAttribute(DataType="integer")]
    public string reasonCode {
        get {
            return this.reasonCodeField;
        }
        set {
            this.reasonCodeField = value;
        }
    }
    
    public string responseMessage {
        get {
            return this.responseMessageField;
        }
        set {
            this.responseMessageField = value;
        }
    }
    
    public string decision {
        get {
            return this.decisionField;
        }
        set {
            this.decisionField = value;
        }
    }
    
    public TokenInformation tokenInformation {
        get {
            return this.tokenInformationField;
        }
        set {
            this.tokenInformationField = value;
        }
    }
    
    [System.Xml.Serialization.XmlArrayItemAttribute("invalidField")]
    public string[] invalidFields {
        get {
            return this.invalidFieldsField;
        }
        set {
            this.invalidFieldsField = value;
        }
    }
    
    [System.Xml.Serialization.XmlArrayItemAttribute("missingField")]
    public string[] missingFields {
        get {
            return this.missingFieldsField;
        }
        set {
            this.missingFieldsField = value;
        }
    }
    
    public string referenceToken {
        get {
            return this.referenceTokenField;
        }
        set {
            this.referenceTokenField = value;
        }
    }
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.1590.0")]
public delegate void SubmitCompletedEventHandler(object sender, SubmitCompletedEventArgs e);

[System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.1590.0")]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
public class SubmitCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
    
    private object[] results;
    
    internal SubmitCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : 
            base(exception, cancelled, userState) {
        this.results = results;
    }
    
    public CardStorResponse Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((CardStorResponse)(this.results[0]));
        }
    }
}

#pragma warning restore 1591
