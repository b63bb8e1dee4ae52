namespace JALROZO.K1TCP
{
    /// <summary>
    /// 内盘服务异步回调
    /// </summary>
    /// <param name="res"></param>
    /// <param name="req"></param>
    /// <param name="obj"></param>
    public delegate void MarketAsyncCallback(K1MarketResponse res, K1MarketRequest req,object obj);
}
