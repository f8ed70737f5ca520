namespace Jaldemex;

/// <summary>One game process, identified by realm, process id and start value.</summary>
/// <param name="Realm">Game realm identifier.</param>
/// <param name="Pid">Process identifier.</param>
/// <param name="Started">Process start value.</param>
internal sealed record PresenceGame(string Realm,int Pid,long Started);
