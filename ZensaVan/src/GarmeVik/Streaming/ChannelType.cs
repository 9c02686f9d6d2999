/*
 * Lists four audio channel layouts; an unset ChannelType defaults to Stereo, the zero value.
 */
namespace GarmeVik.Streaming
{
    public enum ChannelType
    {
        Stereo,
        JointStereo,
        DualChannel,
        SingleChannel
    }
}
