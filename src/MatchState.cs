/// <summary>
/// Match phases stored in one byte, numbered 0 to 3 in declared order.
/// </summary>
public enum MatchState : byte
{
	WaitingForPlayers,
	Warmup,
	InProgress,
	Ended
}
