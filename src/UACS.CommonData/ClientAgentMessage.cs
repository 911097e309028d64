namespace Welbetor.IA.iPCS.UACS.CommonData.ClientAgentMessage
{
    /// <summary>
    /// クライアント・エージェント間メッセージの名前空間です。
    /// </summary>
    internal static class NamespaceDoc { }
}
