namespace MELTARO.DALDEVEX.Register.Cryptographic
{
	/// <summary>
	/// Kind of decryption options
	/// </summary>
	public enum CryptoKeyMode
	{
		/// <summary>
		/// No key
		/// </summary>
		None,
		/// <summary>
		/// Key for producing keys
		/// </summary>
		KeyGenerator,
		/// <summary>
		/// Key for decryption only
		/// </summary>
		KeyConsumer,
	}
}
