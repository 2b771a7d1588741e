using System;
using System.Text;
using MsrLib;

namespace RbaLib.Upp
{
   /// <summary>
  /// Provides mechanism to contruct the signature as it is received from the UPP device
  /// </summary>
  internal class UppSignatureData
  {
    // WARNING: do NOT trust input data

    private readonly StringBuilder _blocks = new StringBuilder();
    /// <summary>
    /// Fixed at construction; AddBlock rejects anything past this count.
    /// </summary>
    private readonly Int32 _totalBlocks;
    private Boolean _suspectSignature;

    /// <summary>
    /// Creates new instance of the <see cref="UppSignatureData"/> class.
    /// </summary>
    /// <param name="totalBlocks">Number of total blocks expected</param>
    public UppSignatureData(Int32 totalBlocks)
    {
      _totalBlocks = totalBlocks;
    }

    /// <summary>
    /// Number of blocks expected. This was set when the object was constructed.
    /// </summary>
    public int TotalBlocks
    {
      get { return _totalBlocks; }
    }

    /// <summary>
    /// Current block number (i.e. hoe many blocks have been received!)
    /// </summary>
    public int CurBlock { get; private set; }

    /// <summary>
    /// Indicator whether all blocks have been received
    /// </summary>
    public Boolean IsComplete
    {
      get { return (TotalBlocks == CurBlock); }
    }

    /// <summary>
    /// Add block to the current signature data. After all blocks have been added, 
    /// the signature data is complete and will contain a valid serialized into image.
    /// </summary>
    /// <param name="block"></param>
    public void AddBlock(String block)
    {
      // The counter is incremented before the check, so an over-count call still leaves CurBlock
      // one past TotalBlocks and IsComplete false afterwards.
      if (++CurBlock > _totalBlocks)
        throw new ArgumentOutOfRangeException("Exceeds total block count expected");

      // An empty block adds no data but marks the whole signature as suspect; any later data is
      // still appended.
      if (block == String.Empty)
        _suspectSignature = true; // 2011 RIS Release Note, item 17.f.:
      // If only padding was sent, SigCapData object returned to user 
      // should indicate that it is a suspect signature.
      else
        _blocks.Append(block);
    }

    /// <summary>
    /// Serialize the signature block data into SigCapData format
    /// </summary>
    public ISigCapData Serialize()
    {
      // Can be called before IsComplete, in which case only the blocks received so far are
      // serialized.
      return RbaSigCapData.Create(_blocks.ToString(), _suspectSignature);
    }

    public override string ToString()
    {
      return _blocks.ToString();
    }
  }
}
