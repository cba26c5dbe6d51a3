using System.Collections.Generic;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// キャラ素材の拡張アニメーション（定期アニメーション）の設定
    /// 「パーツの番号＋Moji＋01.png」からの連番画像を、拡張アニメーション.luaが定期的に再生する
    /// </summary>
    public class CustomAnimation
    {
        /// <summary>
        /// アニメーションを判別する文字列
        /// </summary>
        public string Moji { get; set; }
        /// <summary>
        /// アニメーションするパーツ（後・体・顔・眉・他）
        /// </summary>
        public string Parts { get; set; }
        /// <summary>
        /// アニメーションのタイプ（往復or片道）
        /// </summary>
        public AnimationType Type { get; set; }
        /// <summary>
        /// アニメーションの開始のタイミング
        /// </summary>
        public double Kaishi { get; set; }
        /// <summary>
        /// アニメーションの間隔
        /// </summary>
        public double Kankaku { get; set; }
        /// <summary>
        /// アニメーションする時間
        /// </summary>
        public double Jikan { get; set; }
        /// <summary>
        /// 往復アニメーションの中間の割合（片道の場合は0）
        /// </summary>
        public double Chukan { get; set; }

        /// <summary>
        /// 標準の拡張アニメーション（起動のたびに設定へ足される。呼ぶたびに新しいリストを返す）
        /// </summary>
        public static List<CustomAnimation> DefaultCustomAnimations
        {
            get
            {
                return new List<CustomAnimation>()
                {
                    // 素材作者Aさんのゆっくり、耳アニメ
                    new CustomAnimation() { Moji = "km", Parts = "体", Type = AnimationType.往復, Kaishi = 0, Kankaku = 5, Jikan = 0.3, Chukan = 0 },
                    // 素材作者Aさんのゆっくり、さとりの赤玉の目アニメ
                    new CustomAnimation() { Moji = "ke", Parts = "他", Type = AnimationType.往復, Kaishi = 0, Kankaku = 3, Jikan = 0.15, Chukan = 1 },
                    // 素材作者Aさんのゆっくり、すわこの帽子の目アニメ
                    new CustomAnimation() { Moji = "kp", Parts = "他", Type = AnimationType.往復, Kaishi = 0, Kankaku = 3, Jikan = 0.15, Chukan = 1 },
                    // 素材作者Aさんのゆっくり、しっぽアニメ
                    new CustomAnimation() { Moji = "kt", Parts = "後", Type = AnimationType.往復, Kaishi = 0, Kankaku = 2, Jikan = 1, Chukan = 0 },
                    // 素材作者Aさんのゆっくり、羽アニメ
                    new CustomAnimation() { Moji = "kw", Parts = "後", Type = AnimationType.往復, Kaishi = 0, Kankaku = 0, Jikan = 0.5, Chukan = 0 },
                    // 素材作者Bさんのゆっくり、オーラ演出アニメ
                    new CustomAnimation() { Moji = "wa", Parts = "後", Type = AnimationType.片道, Kaishi = 0, Kankaku = 0, Jikan = 1, Chukan = 0 },
                    // 素材作者Aさんのキャラ素材、耳アニメ
                    new CustomAnimation() { Moji = "ky", Parts = "顔", Type = AnimationType.往復, Kaishi = 0, Kankaku = 5, Jikan = 0.3, Chukan = 0 },
                    // 素材作者Cさんのゆっくり、魔方陣アニメ
                    new CustomAnimation() { Moji = "rc", Parts = "後", Type = AnimationType.片道, Kaishi = 0, Kankaku = 0, Jikan = 2, Chukan = 0 },
                };
            }
        }
    }
}
