using System;

namespace MsrLib
{
  /// <summary>
  /// Represents public, serializable options for how GUI forms should be displayed.
  /// </summary>
  [Serializable]
  public class DisplayOptions : FormDisplayOptions
  {
    // The parent class has everything we need.
    #region Constructors

    /// <summary>
    /// Creates a DisplayOptions instance.
    /// </summary>
    public DisplayOptions() : base()
    {
    }
    #endregion
  }
}
