/*
 * Create returns a new SAPI5VoiceCreator for the string "SAPI5" and a new AquesTalkVoiceCreator
 * for any other value, including "AquesTalk1" and null.
 */
namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// VoiceCreatorを作成するクラス
    /// </summary>
    static class VoiceCreatorCreater
    {
        public static IVoiceCreator Create(string API)
        {
            switch (API)
            {
                case "SAPI5":
                    return new SAPI5VoiceCreator();
                case "AquesTalk1":
                default:
                    return new AquesTalkVoiceCreator();
            }
        }
    }
}
