namespace WelsaLor.SynolixConn
{
    internal delegate T FactoryFunc<T>();
}
