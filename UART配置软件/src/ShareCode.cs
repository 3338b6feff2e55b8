namespace UART配置软件
{
    /// <summary>
    /// Shared members imported by <c>using static UART配置软件.ShareCode;</c>; nothing calls one yet.
    /// </summary>
    public static class ShareCode
    {
    }
}
