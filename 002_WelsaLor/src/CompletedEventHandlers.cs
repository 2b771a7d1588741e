[System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.1590.0")]
public delegate void SubmitCompletedEventHandler(object sender, SubmitCompletedEventArgs e);

[System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.1586.0")]
public delegate void TokenizeCompletedEventHandler(object sender, TokenizeCompletedEventArgs e);
