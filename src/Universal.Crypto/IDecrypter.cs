/*
 * Declares decryption of a byte array with a caller-supplied nonce or IV.
 */
namespace Universal.Crypto
{
	public interface IDecrypter
	{
		byte[] Decrypt(byte[] binaryContent, byte[] nonce);
	}
}
