/*
 * Defines three container names and lists them in options in the order main, tutorial, procedures.
 */
namespace BelvoTo.ContentSystem
{
    public static class Containers
    {
        public const string main = "main";
        public const string tutorial = "tutorial";
        public const string procedures = "procedures";
        public static readonly string[] options = new []{main, tutorial, procedures};
    }
}
