namespace GARNODEXData
{
  public  enum ServiceType 
    {
        TelviNix,
        GARNODEXConns,
        /// <summary>
        /// Values are 0, 1, 2, so GARNODEXBoth is its own value, not a combination.
        /// </summary>
        GARNODEXBoth
        
    }
}
