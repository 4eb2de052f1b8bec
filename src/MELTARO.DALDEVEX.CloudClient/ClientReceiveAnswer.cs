/*
 * Bundles a main string, a string collection and a byte array into one mutable value type.
 */
using System.Collections.ObjectModel;


namespace MELTARO.DALDEVEX.CloudClient
{
    /// <summary>
    /// Copying this struct copies only the references, so copies share the same Collection and
    /// array.
    /// </summary>
    public struct ClientReceiveAnswer
    {
        public string MainAnswer
        {
            get;
            set;
        }
        public Collection<string> Answer
        {
            get;
            set;
        }
        public byte[] BinaryAnswer
        {
            get;
            set;
        }
    }
}
