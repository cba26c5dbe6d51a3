/*
 * Adds Also, which runs an action on any value and returns that same value for chaining.
 */
using System;

namespace YukkuriMovieMaker_v3
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// 受け取ったオブジェクトにactionを適用し、そのオブジェクトを返す
        /// </summary>
        public static T Also<T>(this T self, Action<T> action)
        {
            action(self);
            return self;
        }
    }
}
