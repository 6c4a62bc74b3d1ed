using System;
using System.Collections.Generic;

namespace PELDATIX
{
    /// <summary>
    /// Keeps the exceptions of a worker thread until the caller's thread reports them.
    /// </summary>
    internal sealed class JYDriverThreadExceptionManager
    {
        private readonly List<Exception> _exceptions = new List<Exception>();

        public void AppendThreadException(Exception e)
        {
            lock (_exceptions)
            {
                _exceptions.Add(e);
            }
        }

        /// <summary>
        /// Throws the first exception kept, and forgets all of them.
        /// </summary>
        public void ReportThreadExceptions()
        {
            Exception first;
            lock (_exceptions)
            {
                if (_exceptions.Count == 0)
                    return;
                first = _exceptions[0];
                _exceptions.Clear();
            }
            throw first;
        }

        public void ClearThreadExceptions()
        {
            lock (_exceptions)
            {
                _exceptions.Clear();
            }
        }
    }
}
