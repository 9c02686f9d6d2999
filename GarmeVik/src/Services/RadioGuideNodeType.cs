/*
 * Kinds of radio guide node: link, audio, text, group or none.
 */
namespace GarmeVik.Services
{
    public enum RadioGuideNodeType
    {
        Link,
        Audio,
        Text,
        Group,
        None
    }
}
