/*
 * A plain settings object carrying three settable strings and no logic.
 */
namespace YukkuriMovieMaker_v3
{
    public class VoiceSetting
    {
        public string Name { get; set; }
        public string API { get; set; }
        public string Arg { get; set; }
    }
}
