/*
 * Holds optional speech settings, where null means a value is not set. The Volume, Rate and Pan
 * setters replace out-of-range input instead of throwing, while Speed, EchoTime, EchoSpan and
 * EchoRate store whatever they are given. The constructor is internal, so instances can only be
 * made inside this assembly.
 */
namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// 発話パラメータ
    /// </summary>
    public class VoiceParameter
    {
        /// <summary>
        /// 音量（0未満/100超で50に変更する）
        /// </summary>
        double? volume = null;
        internal double? Volume
        {
            get
            {
                return this.volume;
            }
            set
            {
                if (value == null)
                {
                    this.volume = null;
                    return;
                }
                // Out-of-range input is reset to 50, not clamped to the nearest bound: 120 becomes
                // 50 and so does -5, while 0 and 100 are kept.
                if ((value > 100) || (value < 0))
                {
                    this.volume = 50;
                    return;
                }
                this.volume = value;
            }
        }
        /// <summary>
        /// 発声速度（0.0001未満で0.0001に変更する）
        /// </summary>
        double? rate = null;
        internal double? Rate
        {
            get
            {
                return this.rate;
            }
            set
            {
                if (value == null)
                {
                    this.rate = null;
                    return;
                }
                // Values below 0.0001, zero and negatives included, become exactly 0.0001, so a
                // rate that is set is never zero. A value of 0.5 is kept as 0.5.
                if (value < 0.0001)
                {
                    this.rate = 0.0001;
                    return;
                }
                this.rate = value;
            }
        }
        /// <summary>
        /// 倍速
        /// </summary>
        double? speed = null;
        internal double? Speed
        {
            get
            {
                return this.speed;
            }
            // No range check here: any speed, null included, is stored as given.
            set
            {
                this.speed = value;
            }
        }
        /// <summary>
        /// 音声のパン
        /// </summary>
        double? pan = null;
        internal double? Pan
        {
            get
            {
                return this.pan;
            }
            set
            {
                if (value == null)
                {
                    this.pan = null;
                    return;
                }
                // The range -100 to 100 is inclusive. Anything outside it becomes 0 rather than
                // the nearest bound, so 150 gives 0, not 100.
                if ((value >= -100) && (value <= 100))
                {
                    this.pan = value;
                    return;
                }
                this.pan = 0;
            }
        }
        /// <summary>
        /// エコー時間
        /// </summary>
        double? echoTime = null;
        internal double? EchoTime
        {
            get
            {
                return this.echoTime;
            }
            // No range check: any value, null included, is stored as given, and the same holds for
            // EchoSpan and EchoRate.
            set
            {
                this.echoTime = value;
            }
        }
        /// <summary>
        /// エコー間隔
        /// </summary>
        double? echoSpan = null;
        internal double? EchoSpan
        {
            get
            {
                return this.echoSpan;
            }
            set
            {
                this.echoSpan = value;
            }
        }
        /// <summary>
        /// エコー率
        /// </summary>
        int? echoRate = null;
        internal int? EchoRate
        {
            get
            {
                return this.echoRate;
            }
            set
            {
                this.echoRate = value;
            }
        }

        internal VoiceParameter()
        {
        }
    }
}
