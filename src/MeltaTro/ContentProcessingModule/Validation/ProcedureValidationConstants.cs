namespace MeltaTro.ContentProcessingModule.Validation
{
    /// <summary>
    /// Limits for the totals of a procedure; null unless loaded from JSON.
    /// </summary>
    public class ProcedureValidationConstants
    {
        public ProcedureEvaluationLimits DefaultLimits { get; set; }
    }
}
