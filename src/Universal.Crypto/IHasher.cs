/*
 * Declares a byte hash function plus the key it uses; Key is null for unkeyed hashes.
 */
namespace Universal.Crypto
{
	public interface IHasher
	{
		byte[] ComputeHash(byte[] data);

		byte[] Key { get; }
	}
}
