/*
 * Holds shared values that other code reads: a list of signer subject strings and two named-pipe
 * names.
 */
namespace SessionRecording
{
    public static class GlobalDefine
    {
        public static string[] ObrotroSigSubjects = new string[] { "Obrotro Systems, Inc.", "ENG Code Signing" };

        public static readonly string SR2CWANamedPipeName = "CTX_SR_BB79B37C-4394-47BD-8E97-0454BF3799C9";
        public static readonly string SR2CEPNamedPipeName = "CTX_SR_07406DFE-648C-4846-85FF-25D30A28A6AE";
    }
}
