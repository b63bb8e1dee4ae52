namespace JALROZO.K1TCP {
    /// <summary>
    /// 外盘服务异步回调
    /// </summary>
    /// <param name="res"></param>
    /// <param name="req"></param>
    /// <param name="obj"></param>
    public delegate void X2AsyncCallback(K1X2Msg res, K1X2Msg req,object obj );
}
