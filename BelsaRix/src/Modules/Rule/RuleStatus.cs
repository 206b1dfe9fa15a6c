namespace BelsaRix.Modules.Rule
{
    /// <summary>
    /// State a rule carries from one run to the next (kept per rule id by AbRuleHandler).
    /// </summary>
    public enum RuleStatus
    {
        /// <summary>
        /// A new action's state; not stored for a rule seen for the first time.
        /// </summary>
        NormalBegin = 0,
        /// <summary>
        /// Back to the start: the condition no longer holds, so the next breach acts again.
        /// </summary>
        Original,
        /// <summary>
        /// The action has fired (e.g. the alert mail was sent) and waits for the condition to
        /// clear.
        /// </summary>
        Ringing
    }
}
