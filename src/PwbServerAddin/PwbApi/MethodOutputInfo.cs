/*
 * Enumerates the kinds of method output.
 */
namespace PwbServerAddin.PwbApi
{
    public enum MethodOutputInfo
    {
        /// <summary>
        /// Being first, this is value zero, the enum's default.
        /// </summary>
        Invalid,
        OutputInfoDict,
    }
}
