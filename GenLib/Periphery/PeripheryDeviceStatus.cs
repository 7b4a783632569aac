namespace GenLib.Periphery
{
	/// <summary>
	/// Connection state of a periphery device.
	/// </summary>
	public enum PeripheryDeviceStatus
	{
		NotConnected = 0,
		Connected = 1,
	}
}
