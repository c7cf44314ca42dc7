/*
 * Three distinct client kinds; Both is its own value, not a combination.
 */
namespace GARNODEXData
{
   public enum ClientType
    {
        Physical,
        Virtual,
        Both
    }
}
