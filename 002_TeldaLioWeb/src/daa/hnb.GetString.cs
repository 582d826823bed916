/*
 * Each accessor returns the bpoo entry at its own index or, when that entry is null, the result of
 * bpop called with the index, an offset and a length.
 */
namespace daa;

internal partial class hnb
{
	public static string GetString17127()
	{
		// Offsets run back to back: 1053926 plus length 6 gives the next offset, 1053932.
		return bpoo[17127] ?? bpop(17127, 1053926, 6);
	}

	public static string GetString17128()
	{
		return bpoo[17128] ?? bpop(17128, 1053932, 19);
	}

	public static string GetString17129()
	{
		return bpoo[17129] ?? bpop(17129, 1053951, 19);
	}

	public static string GetString17130()
	{
		return bpoo[17130] ?? bpop(17130, 1053970, 48);
	}

	public static string GetString17131()
	{
		return bpoo[17131] ?? bpop(17131, 1054018, 281);
	}

	public static string GetString17132()
	{
		return bpoo[17132] ?? bpop(17132, 1054299, 48);
	}

	public static string GetString17133()
	{
		return bpoo[17133] ?? bpop(17133, 1054347, 13);
	}

	public static string GetString17134()
	{
		return bpoo[17134] ?? bpop(17134, 1054360, 34);
	}
}
