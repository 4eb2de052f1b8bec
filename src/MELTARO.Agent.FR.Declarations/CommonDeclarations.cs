/*
 * Shared string constants naming the register-number, normalized-parameters and required-version
 * keys.
 */
namespace MELTARO.Agent.FR.Declarations
{
    public static class CommonDeclarations
    {
        public const string ParamNameRegisterNumber = "register";
        public const string NormalizedParameters = "p";
        public const string DaldevexRequiredVersion = "v";
    }
}
