/*
 * Supplies the ValidationConstants whose limits the analyzers check content against.
 */
namespace MeltaTro.ContentProcessingModule.Validation
{
    public interface IValidationConstantsProvider
    {
        ValidationConstants GetValidationConstants();
    }
}
