/*
 * Kinds of content a report can describe, from single assets to spaces.
 */
namespace MeltaTro.ContentProcessingModule.Types
{
    public enum ContentType
    {
        Model,
        Image,
        Document,
        Video,
        Audio,
        Animation,
        Environment,
        Procedure,
        Space,
    }
}
