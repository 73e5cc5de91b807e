namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// A wrapper class for Procedure-specific properties.
    /// </summary>
    [System.Serializable]
    public class ProcedureViewerSetup : GenericJsonSetup
    {
        /// <summary>
        /// True, if the procedure was started before saving
        /// </summary>
        public bool Started;
        
        /// <summary>
        /// True, if procedure panel was visible before saving
        /// </summary>
        public bool PanelVisible;
        
        /// <summary>
        /// Selected language. Null is default language
        /// </summary>
        public string Language;
        
        /// <summary>
        /// Is guidance enabled for the experience
        /// </summary>
        public bool? GuidanceEnabled;
        
        /// <summary>
        /// Is jump enabled for the experience
        /// </summary>
        public bool? JumpEnabled;
        
        /// <summary>
        /// Volume of guidance audio
        /// </summary>
        public float Volume;

        /// <summary>
        /// Guidance and jump start enabled, the panel starts visible, volume is 1, and a null
        /// language means the default.
        /// </summary>
        public ProcedureViewerSetup()
        {
            Started = false;
            PanelVisible = true;
            Language = null;
            // These are nullable, so JSON can carry null, and the default here is true.
            GuidanceEnabled = true;
            JumpEnabled = true;
            Volume = 1f;
        }
        
        /// <summary>
        /// Lists only the procedure fields, not the base fields.
        /// </summary>
        public override string ToString()
        {
            string result = "";
            result += $"Started: {Started}.\n";
            result += $"PanelVisible: {PanelVisible}.\n";
            result += $"Language: {Language}.\n";
            result += $"GuidanceEnabled: {GuidanceEnabled}.\n";
            result += $"JumpEnabled: {JumpEnabled}.\n";
            result += $"Volume: {Volume}.";

            return result;
        }
        
        
    }
}
