namespace BelvoTo.ContentSystem.Scenarios
{
    /// <summary>
    /// State of a step's entry in the scenario UI.
    /// </summary>
    public enum ScenarioStepState
    {
        Locked,
        Ready,
        CollapsedManipulation,
        LastStep
    }
}
