/*
 * Names two formats, plain command line and JSON, with distinct values.
 */
namespace MELTARO.DALDEVEX.FileLayer
{
  public enum InternalCommandLineFormat
  {
    CommandLine = 0x1,
    Json = 0x2,
  }
}
