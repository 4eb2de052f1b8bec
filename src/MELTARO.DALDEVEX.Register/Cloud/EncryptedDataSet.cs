/*
 * Plain holder of three settable strings, each null until assigned; SharedDataUpdateEventArgs
 * carries a list of these.
 */
namespace MELTARO.DALDEVEX.Register.Cloud {
    public class EncryptedDataSet
    {
        public string PublicEncryptedDataKey { get; set; }

        public string PublicEncryptedHead { get; set; }

        public string PublicXid { get; set; }
    }
}
