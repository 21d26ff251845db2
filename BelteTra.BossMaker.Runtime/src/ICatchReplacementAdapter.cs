/*
 * Declares the catch replacement contract. It has a preflight check that returns a result code and
 * a message, and a replacement attempt. It also declares the codes and transaction actions that
 * describe the outcome.
 */
namespace BelteTra.BossMaker.Runtime;

internal enum CatchReplacementPreflightCode
{
    Ready,
    NotServer,
    InvalidObjects,
    BaitRodMismatch,
    ServerCatchMismatch,
    ClientCatchMismatch,
    CatchRodMismatch,
    CatchUnavailable,
}

internal enum CatchReplacementTransactionAction
{
    AttemptSpawn,
    AttemptCommit,
    Activate,
    Reject,
    CompensateBossAndReject,
}

internal interface ICatchReplacementAdapter
{
    CatchReplacementPreflightCode Preflight(GameCatchContext context, out string message);
    CatchReplacementResult TryReplace(GameCatchContext context);
}
