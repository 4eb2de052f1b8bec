/*
 * Declares encryption of a byte array with a caller-supplied nonce or IV.
 */
namespace Universal.Crypto
{
	public interface IEncrypter
	{
		byte[] Encrypt(byte[] binaryContent, byte[] nonce);
	}
}
