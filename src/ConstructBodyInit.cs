/*
 * The data ConstructBody.Create uses to build a body; conId names the constraint, and each field
 * has a JSON name.
 */
using Newtonsoft.Json;

public class ConstructBodyInit
{
	[JsonProperty("Prefab")]
	public string prefab;

	[JsonProperty("Invert")]
	public bool invert;

	[JsonProperty("Team")]
	public byte team;

	[JsonProperty("ConId")]
	public ushort conId;

	[JsonProperty("OwnerId")]
	public ushort ownerId;
}
