/*
 * Holds one flag that Mark sets and UnMark clears, each under a lock on the instance. Marked is
 * read without taking that lock.
 */
namespace PELDATIX
{
    /// <summary>
    /// 状态锁
    /// </summary>
    class StatusLock
    {
        /// <summary>
        /// 是否被标记
        /// </summary>
        public bool Marked { get; private set; }

        public void Mark()
        {
            lock (this)
            {
                Marked = true;
            }
        }

        public void UnMark()
        {
            lock (this)
            {
                Marked = false;
            }
        }
    }
}
