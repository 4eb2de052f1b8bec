/*
 * Declares a source of initialization vectors whose inputs all come from the implementing object.
 */
namespace Universal.Crypto
{
	public interface IInitializationVectorGenerator
	{
		byte[] Generate();
	}
}
