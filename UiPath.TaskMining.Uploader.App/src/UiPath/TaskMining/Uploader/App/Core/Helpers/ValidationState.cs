using System;
using System.Collections.Generic;
using System.Linq;

namespace UiPath.TaskMining.Uploader.App.Core.Helpers
{
    /// <summary>
    /// The errors found in a form, per property. Errors of a property the user has not touched yet (pristine) count, but
    /// are not shown.
    /// </summary>
    public class ValidationState
    {
        private readonly Func<string, bool> _isPristine;
        private readonly List<KeyValuePair<string, string>> _errors = new List<KeyValuePair<string, string>>();

        public ValidationState() : this(_ => false)
        {
        }

        public ValidationState(Func<string, bool> isPristine)
        {
            _isPristine = isPristine;
        }

        public bool HasErrors => _errors.Count > 0;

        /// <summary>
        /// The messages to show: those of the properties already touched.
        /// </summary>
        public IReadOnlyList<string> Messages => _errors.Where(e => !_isPristine(e.Key)).Select(e => e.Value).Distinct().ToList();

        public void Error(string property, string message)
        {
            _errors.Add(new KeyValuePair<string, string>(property, message));
        }
    }
}
