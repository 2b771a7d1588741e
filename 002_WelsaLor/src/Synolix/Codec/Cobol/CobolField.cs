namespace Synolix.Codec.Cobol
{
    /// <summary>
    /// One fixed-width field of a Cobol record: its name (for error messages) and its width in
    /// characters.
    /// </summary>
    public class CobolField
    {
        public readonly string Name;
        public readonly int Width;

        public CobolField(string name, int width)
        {
            Name = name;
            Width = width;
        }

        public override string ToString()
        {
            return Name + "(" + Width + ")";
        }
    }
}
