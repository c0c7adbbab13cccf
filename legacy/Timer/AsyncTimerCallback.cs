namespace Janus.Timer {
	/// <summary>
	/// Called by an AsyncTimer when it has fired.
	/// Since it is state machine controlled and asyncronous, it cannot
	/// tell you how frequently it is called so it
	/// returns a pointer of itself to inform you how often to call 
	/// the relevant CounterTimer methods.
	/// </summary>
	internal delegate void TimerCallback(AsyncTimer firedBy);
}
