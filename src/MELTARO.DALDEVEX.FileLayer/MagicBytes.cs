/*
 * Single-byte markers that are written in pairs before serialized header, environment and
 * statistics blocks, with one pair per format generation. Readers such as the V7 deserializers
 * compare each byte they read against its pair and reject any mismatch.
 */
namespace MELTARO.DALDEVEX.FileLayer
{
  public static class MagicBytes
  {
    public const byte DynamicFileHeaderV31 = 0xDA;
    public const byte DynamicFileHeaderV32 = 0xAD;

    public const byte RegisterEnviromentV31 = 0xDB;
    public const byte RegisterEnviromentV32 = 0xBD;

    public const byte RegisterStatisticsV31 = 0xDC;
    public const byte RegisterStatisticsV32 = 0xCD;

    // ==============================

    public const byte DynamicFileHeaderV41 = 0xDD;
    public const byte DynamicFileHeaderV42 = 0xDD;

    public const byte RegisterEnviromentV41 = 0xDE;
    public const byte RegisterEnviromentV42 = 0xED;

    public const byte RegisterStatisticsV41 = 0xDF;
    public const byte RegisterStatisticsV42 = 0xFD;
  }
}
