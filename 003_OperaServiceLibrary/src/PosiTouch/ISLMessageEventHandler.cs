namespace OperaServiceLibrary.PosiTouch
{
    public delegate void ISLMessageEventHandler(object sender, ISLMessageEventArgs e);
}
