using System.Diagnostics;
using System.Xml.Serialization;
using System;
using System.Web.Services.Protocols;
using System.Xml;
using System.ComponentModel;
using System.Web.Services;


#region
[System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.1586.0")]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Web.Services.WebServiceBindingAttribute(Name="FreewayServiceSoap", Namespace="http://freeway.example/")]
public class FreewayService : System.Web.Services.Protocols.SoapHttpClientProtocol {
    
    private System.Threading.SendOrPostCallback TokenizeOperationCompleted;
    
    public FreewayService() {
        this.Url = "http://cs.uat.example/Freeway/Tempoe.asmx";
    }
    
    public event TokenizeCompletedEventHandler TokenizeCompleted;
    
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://freeway.example/Tokenize", RequestNamespace="http://freeway.example/", ResponseNamespace="http://freeway.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    public TokenizeResult Tokenize(string clientId, string storeId, string terminalId, string block) {
        object[] results = this.Invoke("Tokenize", new object[] {
                    clientId,
                    storeId,
                    terminalId,
                    block});
        return ((TokenizeResult)(results[0]));
    }
    
    public System.IAsyncResult BeginTokenize(string clientId, string storeId, string terminalId, string block, System.AsyncCallback callback, object asyncState) {
        return this.BeginInvoke("Tokenize", new object[] {
                    clientId,
                    storeId,
                    terminalId,
                    block}, callback, asyncState);
    }
    
    public TokenizeResult EndTokenize(System.IAsyncResult asyncResult) {
        object[] results = this.EndInvoke(asyncResult);
        return ((TokenizeResult)(results[0]));
    }
    
    public void TokenizeAsync(string clientId, string storeId, string terminalId, string block) {
        this.TokenizeAsync(clientId, storeId, terminalId, block, null);
    }
    
    public void TokenizeAsync(string clientId, string storeId, string terminalId, string block, object userState) {
        if ((this.TokenizeOperationCompleted == null)) {
            this.TokenizeOperationCompleted = new System.Threading.SendOrPostCallback(this.OnTokenizeOperationCompleted);
        }
        this.InvokeAsync("Tokenize", new object[] {
                    clientId,
                    storeId,
                    terminalId,
                    block}, this.TokenizeOperationCompleted, userState);
    }
    
    private void OnTokenizeOperationCompleted(object arg) {
        if ((this.TokenizeCompleted != null)) {
            System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
            this.TokenizeCompleted(this, new TokenizeCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
        }
    }
    
    public new void CancelAsync(object userState) {
        base.CancelAsync(userState);
    }
}

#pragma warning disable 1591

[System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.1586.0")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://freeway.example/")]
public class TokenizeResult {
    
    private bool successField;
    
    private string responseCodeField;
    
    private string panTokenField;
    
    private int expMonthField;
    
    private int expYearField;
    
    private MsrDecryptionTrace decryptTraceField;
    
    private string[] messagesField;
    
    public bool Success {
        get {
            return this.successField;
        }
        set {
            this.successField = value;
        }
    }
    
    public string ResponseCode {
        get {
            return this.responseCodeField;
        }
        set {
            this.responseCodeField = value;
        }
    }
    
    public string PanToken {
        get {
            return this.panTokenField;
        }
        set {
            this.panTokenField = value;
        }
    }
    
    public int ExpMonth {
        get {
            return this.expMonthField;
        }
        set {
            this.expMonthField = value;
        }
    }
    
    public int ExpYear {
        get {
            return this.expYearField;
        }
        set {
            this.expYearField = value;
        }
    }
    
    public MsrDecryptionTrace DecryptTrace {
        get {
            return this.decryptTraceField;
        }
        set {
            this.decryptTraceField = value;
        }
    }
    
    public string[] Messages {
        get {
            return this.messagesField;
        }
        set {
            this.messagesField = value;
        }
    }
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.1586.0")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://freeway.example/")]
public class MsrDecryptionTrace {
    
    private string keyInformationField;
    
    private string rawPlaintextHexField;
    
    private string rawPlaintext2HexField;
    
    private int detectedPlaintextLengthField;
    
    private int detectedPlaintext2LengthField;
    
    private string combinedTrackDataField;
    
    private string track1RawField;
    
    private string track2RawField;
    
    private string track1OutField;
    
    private string track2OutField;
    
    private string cardNumberField;
    
    private string expYearField;
    
    private string expMonthField;
    
    private string cvvField;
    
    private string otherDataField;
    
    public string KeyInformation {
        get {
            return this.keyInformationField;
        }
        set {
            this.keyInformationField = value;
        }
    }
    
    public string RawPlaintextHex {
        get {
            return this.rawPlaintextHexField;
        }
        set {
            this.rawPlaintextHexField = value;
        }
    }
    
    public string RawPlaintext2Hex {
        get {
            return this.rawPlaintext2HexField;
        }
        set {
            this.rawPlaintext2HexField = value;
        }
    }
    
    public int DetectedPlaintextLength {
        get {
            return this.detectedPlaintextLengthField;
        }
        set {
            this.detectedPlaintextLengthField = value;
        }
    }
    
    public int DetectedPlaintext2Length {
        get {
            return this.detectedPlaintext2LengthField;
        }
        set {
            this.detectedPlaintext2LengthField = value;
        }
    }
    
    public string CombinedTrackData {
        get {
            return this.combinedTrackDataField;
        }
        set {
            this.combinedTrackDataField = value;
        }
    }
    
    public string Track1Raw {
        get {
            return this.track1RawField;
        }
        set {
            this.track1RawField = value;
        }
    }
    
    public string Track2Raw {
        get {
            return this.track2RawField;
        }
        set {
            this.track2RawField = value;
        }
    }
    
    public string Track1Out {
        get {
            return this.track1OutField;
        }
        set {
            this.track1OutField = value;
        }
    }
    
    public string Track2Out {
        get {
            return this.track2OutField;
        }
        set {
            this.track2OutField = value;
        }
    }
    
    public string CardNumber {
        get {
            return this.cardNumberField;
        }
        set {
            this.cardNumberField = value;
        }
    }
    
    public string ExpYear {
        get {
            return this.expYearField;
        }
        set {
            this.expYearField = value;
        }
    }
    
    public string ExpMonth {
        get {
            return this.expMonthField;
        }
        set {
            this.expMonthField = value;
        }
    }
    
    public string Cvv {
        get {
            return this.cvvField;
        }
        set {
            this.cvvField = value;
        }
    }
    
    public string OtherData {
        get {
            return this.otherDataField;
        }
        set {
            this.otherDataField = value;
        }
    }
}

#pragma warning restore 1591
#endregion
