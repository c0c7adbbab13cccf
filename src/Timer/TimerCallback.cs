using System.Threading;
using Crestron.SimplSharp;

namespace Janus.Timer
{

    /// <summary>
    /// The delegate that the calling code must implement.
    /// </summary>
    internal delegate void TimerCallback(AsyncTimer firedBy);
}
