/*
 * Declares a callback delegate that takes a single SimplSharpString.
 */
using Crestron.SimplSharp;

namespace Janus.Comms {

	internal delegate void StringParamDelegate (SimplSharpString str);
}
