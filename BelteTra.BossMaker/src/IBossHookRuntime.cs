namespace BelteTra.BossMaker
{
    /// <summary>Runtime side of BossHookBridge, attached by the plug-in.</summary>
    internal interface IBossHookRuntime
    {
        BossHookReportResult Report(BossHookReportRequest request);

        bool TryGetState(string encounterId, out BossHookStateSnapshot state);
    }
}
