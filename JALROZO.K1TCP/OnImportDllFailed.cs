namespace JALROZO.K1TCP
{
    /// <summary>
    /// 导入Dll发生失败处理
    /// </summary>
    public delegate void OnImportDllFailed();
}
