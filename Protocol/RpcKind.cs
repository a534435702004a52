namespace Zenmelio.Protocol;

/// <summary>
/// The kinds of remote call and replicated state mutation a message carries.
/// </summary>
public enum RpcKind : byte
{
    ServerRpc = 0x08,
    ObserversRpc = 0x09,
    TargetRpc = 0x0A,

    Reconcile = 0x10,
}
