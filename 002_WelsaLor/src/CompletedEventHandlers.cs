[System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.1586.0")]
public delegate void TokenizeCompletedEventHandler(object sender, TokenizeCompletedEventArgs e);
