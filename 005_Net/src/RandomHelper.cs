/// <summary>
/// Supplies random values from shared static state. Next passes its range to one System.Random.
/// GetBytes fills count bytes of data starting at offset, taking them from a 1024-byte pool of
/// cryptographic random bytes. It creates the pool and generator once, checking again under a lock
/// on the type, and then holds a lock on the generator while it copies. Bytes are read from index
/// 1024 - available, and the pool is refilled whenever available reaches zero. For example, 1500
/// bytes from an empty pool take 1024, refill, then take 476, which leaves available at 548.
/// ReadUInt32 joins four bytes big-endian.
/// </summary>
internal abstract class RandomHelper
{
    private static byte[] buffer;

    private static int available;

    private static System.Security.Cryptography.RandomNumberGenerator rng;

    private RandomHelper()
    {
    }

    public static int Next(int minValue, int maxValue)
    {
        return random.Next(minValue, maxValue);
    }

    public static void GetBytes(byte[] data, int offset, int count)
    {
        System.Type type;
        System.Security.Cryptography.RandomNumberGenerator randomNumberGenerator;
        System.Type type2;
        if (rng == null)
        {
            type = typeof(RandomHelper);
            System.Threading.Monitor.Enter(type2 = type);
            try
            {
                if (rng == null)
                {
                    // The buffer is created before rng is published, so any thread that sees rng
                    // non-null can also use buffer.
                    buffer = new byte[1024];
                    rng = System.Security.Cryptography.RandomNumberGenerator.Create();
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(type2);
            }
        }
        randomNumberGenerator = rng;
        System.Security.Cryptography.RandomNumberGenerator randomNumberGenerator2;
        System.Threading.Monitor.Enter(randomNumberGenerator2 = randomNumberGenerator);
        try
        {
            while (count > 0)
            {
                if (available == 0)
                {
                    rng.GetBytes(buffer);
                    available = 1024;
                }
                int chunk = count;
                if (chunk > available)
                {
                    chunk = available;
                }
                System.Array.Copy(buffer, 1024 - available, data, offset, chunk);
                count -= chunk;
                offset += chunk;
                available -= chunk;
            }
        }
        finally
        {
            System.Threading.Monitor.Exit(randomNumberGenerator2);
        }
    }

    public static uint ReadUInt32(byte[] data, int offset)
    {
        return (uint)((data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3]));
    }

    private static System.Random random = new System.Random();
}
