namespace MELTARO.DALDEVEX.Register
{
	/// <summary>
	/// Possible public key states essential for cloud access
	/// </summary>
	public enum PublicKeyState
	{
		/// <summary>
		/// No key
		/// </summary>
		Nothing,

		/// <summary>
		/// Valid key
		/// </summary>
		Valid,

		/// <summary>
		/// Offline key usage
		/// </summary>
		Offline,

		/// <summary>
		/// Invalid key
		/// </summary>
		Invalid,
	}
}
