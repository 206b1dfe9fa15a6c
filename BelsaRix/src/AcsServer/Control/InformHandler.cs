namespace BelsaRix.AcsServer.Control
{
    /// <summary>
    /// 通过事件分类处理TR069 INFORM请求
    /// </summary>
    public class InformHandler : DefaultInformHandleAdpter
    {
    }
}
