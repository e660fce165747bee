/*
 * Lists the LevelDB compression choices, with no compression as zero.
 */
namespace LevelDB
{
  public enum CompressionLevel
  {
    NoCompression = 0, SnappyCompression = 1
  }
}
