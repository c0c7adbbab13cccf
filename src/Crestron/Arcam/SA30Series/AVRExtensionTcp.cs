namespace Janus.Crestron.Arcam.SA30Series
{
    /// <summary>
    /// The room EQ extension Crestron Home loads for the SA30 series: the presets are off and
    /// EQ 1 to EQ 6.
    /// </summary>
    public class AVRExtensionTcp : AVRExtension
    {
        public override void setEqModes()
        {
            eqModes["Off"] = 0;
            for (ushort mode = 1; mode <= 6; mode++)
            {
                eqModes["EQ " + mode] = mode;
            }
        }
    }
}
