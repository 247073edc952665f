namespace Quatezo.IO
{
	/// <summary>
	/// Kind of change applied by a synchronization.
	/// </summary>
	public enum SyncChangeType
	{
		Create,
		Update,
		Delete
	}
}
