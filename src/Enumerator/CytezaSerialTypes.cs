namespace Cyteza.EibnetIp.Enumerator
{
	/// <summary>
	/// Serial KNX interface protocols: PEI type 10 and PEI type 16.
	/// </summary>
	public enum CytezaPeiType
	{
		Pei10 = 10,
		Pei16 = 16,
	}

	public enum CytezaSerialPortState
	{
		SerialPortUndefined = 0,
		SerialPortCYTEZA,
		SerialPortInUse,
	}
}
