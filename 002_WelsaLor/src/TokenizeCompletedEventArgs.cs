using System;

[System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.1586.0")]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
public class TokenizeCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
    
    private object[] results;
    
    internal TokenizeCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : 
            base(exception, cancelled, userState) {
        this.results = results;
    }
    
    public TokenizeResult Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((TokenizeResult)(this.results[0]));
        }
    }
}
