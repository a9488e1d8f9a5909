using System;
using System.IO;
using System.Runtime.CompilerServices;
using log4net;

namespace Dorrevio.Net.Utility
{
    /// <summary>
    /// Logs Debug lines on entering and leaving the method that creates it:
    /// using (new ScopeLog()) { ... }
    /// </summary>
    public class ScopeLog : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ScopeLog));
        private readonly string _mScope;

        public ScopeLog([CallerMemberName] string _method = "", [CallerFilePath] string _file = "")
        {
            _mScope = Path.GetFileNameWithoutExtension(_file) + "." + _method;
            log.Debug("Entering " + _mScope);
        }

        public void Dispose()
        {
            log.Debug("Leaving " + _mScope);
        }
    }
}
