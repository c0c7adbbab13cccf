/*
 * Plain settable holder of four string values and four bool flags, paired by name for bass,
 * treble, mute and volume, with no logic of its own.
 */
namespace Janus.Crestron.Arcam.SA30Series
{
    class ReceiverExpectedValues
    {
        public string ExpectedBassLevel { get; set; }
        public string ExpectedTrebleLevel { get; set; }
        public string ExpectedMuteState { get; set; }
        public string ExpectedVolumeLevel { get; set; }

        public bool ExpectedBassDoesNotMatch { get; set; }
        public bool ExpectedTrebleDoesNotMatch { get; set; }
        public bool ExpectedMuteDoesNotMatch { get; set; }
        public bool ExpectedVolumeDoesNotMatch { get; set; }
    }
}
