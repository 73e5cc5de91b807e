/*
 * Data shapes for reporting events: an LmsReport carries a user email, a workspace id and a list
 * of LmsEvent entries with timestamp, session, type, procedure and a string payload.
 */
namespace BelvoTo.InternalBackend {
    using System;
    using System.Collections.Generic;
    [Serializable]
    public class LmsReport {
        public string UserEmail;
        public string WorkspaceId;
        public List<LmsEvent> reports = new List<LmsEvent>();

        /// <summary>
        /// Leaves UserEmail and WorkspaceId null for the caller to fill.
        /// </summary>
        public static LmsReport WrapEventInReport(LmsEvent lmsEvent) {
            LmsReport report = new LmsReport();
            report.reports = new List<LmsEvent>(){lmsEvent};
            return report;
        }
    }
    public class LmsEvent {
        public DateTime clientTimestampUtc { get; set; }
        public string trainingSessionId { get; set; }
        public string type { get; set; }

        public string procedureId { get; set; }
        public string procedureName { get; set; }

        public string payload { get; set; }
    }

}
