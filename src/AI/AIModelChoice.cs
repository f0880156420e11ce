/*
 * Pairs a model identifier with a display name, which ToString shows, or empty when the name is
 * null.
 */
namespace ElveBex.AI
{
    public sealed class AIModelChoice
    {
        public string Id { get; set; }
        public string Name { get; set; }

        public override string ToString()
        {
            return Name ?? string.Empty;
        }
    }
}
