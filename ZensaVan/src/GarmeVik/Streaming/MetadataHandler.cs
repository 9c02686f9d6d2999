/*
 * Callback signature that receives one metadata name–value pair and the stream position it belongs
 * to.
 */
namespace GarmeVik.Streaming
{
    public delegate void MetadataHandler(string name, string value, long streamPos);
}
