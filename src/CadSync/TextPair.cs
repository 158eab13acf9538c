/*
 * Holds two strings that both start empty rather than null.
 */
namespace CadSync
{
    class TextPair
    {
        public string PrimaryText = "";
        public string SecondaryText = "";
    }
}
