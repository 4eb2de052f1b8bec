/*
 * Static header contract: raw bytes, initialization state, company certificate and register
 * number.
 */
namespace MELTARO.DALDEVEX.FileLayer.BaseContainer
{
  public interface IStaticFileHeader
  {
    bool IsInitialized { get; }

    byte[] Data { get; set; }

    byte[] CompanyPublicCertificate { get; }
    string RegisterNumber { get; }
  }
}
