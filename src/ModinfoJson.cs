/*
 * Carries a mod's id, with version and description defaulting to empty strings.
 */
namespace norvirel
{
    internal class ModinfoJson
    {
        public string Modid { get; init; }

        public string Version { get; init; } = "";

        public string Description { get; init; } = "";
    }
}
