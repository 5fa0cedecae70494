/*
 * Immutable key for one recorded action, made of a date, a user id and an action index kept as
 * text. ToStringRepresentation joins the three into one string with underscores.
 */
using System;
using System.Diagnostics;

namespace UiPath.TaskMining.Data.Abstractions
{
    [DebuggerDisplay("{" + nameof(Date) + "}" + "|" + "{" + nameof(UserId) + "}" + "|" + "{" + nameof(ActionIndexString) + "}")]
    public class ActionIdentifier : IActionIdentifier
    {
        public ActionIdentifier(DateTime date, string userId, string actionIndexString)
        {
            Date = date;
            UserId = userId;
            ActionIndexString = actionIndexString;
        }

        public DateTime Date { get; }

        public string UserId { get; }

        public string ActionIndexString { get; }

        public string ToStringRepresentation()
        {
            // Only the calendar date of Date is written, with the time of day dropped. Two actions
            // that differ only in time therefore give the same string, in the form yyyy_MM_dd_u1_7
            // for user u1 and index 7.
            return string.Format("{0:yyyy_MM_dd}_{1}_{2}", Date, UserId, ActionIndexString);
        }
    }
}
