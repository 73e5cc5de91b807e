namespace MeltaTro.ContentProcessingModule.Validation
{
    /// <summary>
    /// Limits for the totals of a whole space; null unless loaded from JSON.
    /// </summary>
    public class SpaceValidationConstants
    {
        public SpaceEvaluationLimits DefaultLimits { get; set; }
    }
}
