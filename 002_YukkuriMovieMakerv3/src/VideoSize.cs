namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// プロファイル編集の動画サイズの選択肢
    /// </summary>
    public class VideoSize
    {
        /// <summary>
        /// 表示名
        /// </summary>
        public string Header { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        /// <summary>
        /// 幅と高さを自由に入力する項目（カスタム）ならtrue
        /// </summary>
        public bool IsVisible { get; set; }
    }
}
