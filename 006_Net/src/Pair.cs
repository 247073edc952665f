#region Using directives

using System;

#endregion

// Holds a data buffer.
class Pair
{
	readonly private byte[] buffer;

	public Pair(byte[] buffer)
	{
		// Stores the caller's array reference, so later changes to that array show through Buffer.
		this.buffer = buffer;
	}

	// This is a read only property that returns the buffer
	public byte[] Buffer
	{
		get
		{
			return buffer;
		}
	}
}
