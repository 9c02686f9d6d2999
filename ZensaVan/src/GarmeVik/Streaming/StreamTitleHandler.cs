/*
 * Callback signature that delivers a stream title together with a timestamp.
 */
namespace GarmeVik.Streaming
{
    public delegate void StreamTitleHandler(string title, long timestamp);
}
