namespace RbaLib
{
    /// <summary>
    /// Supplies the values of the {variables} an <see cref="ArgvBuilder"/> expands.
    /// </summary>
    internal interface IArgvBuilderVariableProvider
    {
        object GetVariable(ArgvBuilder.VarType varType, string name);
    }
}
