/*
 * Holds one row of a 全 set file for a character: a part number for each part, with null meaning
 * that part is not set.
 */
namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// キャラ素材の全\セット.txtの1行：各パーツの番号の組（指定の無いパーツはnull）
    /// </summary>
    public class COAllPartsSet
    {
        public int? Face { get; set; }
        public int? Eyebrow { get; set; }
        public int? Eye { get; set; }
        public int? Mouth { get; set; }
        public int? Body { get; set; }
        public int? Back { get; set; }
        public int? Etc { get; set; }

        /// <summary>
        /// A member-wise copy is enough because every field is a nullable int, so the clone shares
        /// no mutable state with the original.
        /// </summary>
        public COAllPartsSet GetClone()
        {
            return (COAllPartsSet)MemberwiseClone();
        }
    }
}
