using System.Collections.Generic;

namespace MeltaTro.ContentProcessingModule.Validation
{
    /// <summary>
    /// Keys of FileRequirements are upper-case extensions without the dot; both properties stay
    /// null unless loaded from JSON.
    /// </summary>
    public class ImageValidationConstants
    {
        public Dictionary<string, FileRequirement> FileRequirements { get; set; }
        public ImageEvaluationLimits DefaultLimits { get; set; }
    }
}
