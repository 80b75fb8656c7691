namespace DentalHelperLib
{
    public partial class IProcessor
    {
        /// <summary>
        /// The name under which IsActiveProcessor calls the strong-name check of AssemblySignatureCheck.
        /// </summary>
        private static class FileIntegrityCheck
        {
            internal static bool Verify(string path, bool useEmbeddedKey) => AssemblySignatureCheck.VerifyFile(path, useEmbeddedKey);
        }

        /// <summary>
        /// The name under which IsActiveProcessor calls the Authenticode check of A.B.
        /// </summary>
        private static class AssemblySignature
        {
            internal static bool? IsTrusted(string filePath) => A.B(filePath);
        }
    }
}
