using System.Threading;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronLogger;

namespace Janus.Timer
{

    /// <summary>
    /// The delegate that the calling code must implement.
    /// </summary>
    internal delegate void TimerCallback(AsyncTimer firedBy);
}
