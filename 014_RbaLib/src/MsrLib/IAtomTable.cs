namespace MsrLib
{
	/// <summary>
	/// A table of atoms: strings interned to small reference-counted numbers (see AtomTable).
	/// </summary>
	public interface IAtomTable
	{
		Atom AddAtom(string s);

		Atom FindAtom(string s);

		Atom CopyAtom(Atom a);

		bool DeleteAtom(Atom a);

		string GetAtomName(Atom a);
	}
}
