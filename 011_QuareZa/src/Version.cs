/*
 * Product version carried in an activation request and its response: four numbers, the last one
 * the service pack.
 */
namespace QuareZa
{
  public struct Version
  {
    public uint Major;
    public uint Minor;
    public uint Build;
    public uint SP;
  }
}
