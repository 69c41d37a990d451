/// <summary>
/// Input actions by index; Count equals the number of real inputs before it.
/// </summary>
public enum InputCode
{
	Move,
	Jump,
	Drop,
	Fire1,
	Jets,
	Reload,
	Change,
	Crouch,
	Item,
	Superman,
	Count
}
