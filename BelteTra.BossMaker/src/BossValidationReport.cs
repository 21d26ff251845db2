/*
 * Holds immutable validation issues and a report built from them. Each issue checks its code
 * against the safe-token rule with a 128-character limit, caps the path at 1024 and the message at
 * 4096 characters, and requires a defined severity. The report copies the issues once, sorts them
 * into errors and warnings along the way, and counts as valid only when no errors exist.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace BelteTra.BossMaker
{
    public sealed class BossValidationIssue
    {
        public BossValidationIssue(
            string code,
            string path,
            string message,
            BossValidationSeverity severity)
        {
            EncounterContractValidation.RequireSafeToken(code, nameof(code), 128);
            // An empty path or message is allowed; only null and over-long values are rejected.
            if (path == null) throw new ArgumentNullException(nameof(path));
            if (path.Length > 1024) throw new ArgumentOutOfRangeException(nameof(path));
            if (message == null) throw new ArgumentNullException(nameof(message));
            if (message.Length > 4096) throw new ArgumentOutOfRangeException(nameof(message));
            if (!Enum.IsDefined(typeof(BossValidationSeverity), severity))
            {
                throw new ArgumentOutOfRangeException(nameof(severity));
            }
            Code = code;
            Path = path;
            Message = message;
            Severity = severity;
        }

        public string Code { get; }
        public string Path { get; }
        public string Message { get; }
        public BossValidationSeverity Severity { get; }
    }

    public sealed class BossValidationReport
    {
        public BossValidationReport(IEnumerable<BossValidationIssue> issues)
        {
            if (issues == null) throw new ArgumentNullException(nameof(issues));
            var copy = new List<BossValidationIssue>();
            var errors = new List<BossValidationIssue>();
            var warnings = new List<BossValidationIssue>();
            foreach (BossValidationIssue issue in issues)
            {
                if (issue == null)
                {
                    throw new ArgumentException(
                        "Validation issues cannot contain null entries.", nameof(issues));
                }
                // The null check runs first, so with a full report a null extra entry raises the
                // null error rather than the count error.
                if (copy.Count >= BossDefinitionValidator.MaximumValidationIssues)
                {
                    throw new ArgumentException(
                        "A validation report may contain at most 512 issues.",
                        nameof(issues));
                }
                copy.Add(issue);
                // Any severity other than Error goes to warnings, whatever other members the enum
                // declares.
                if (issue.Severity == BossValidationSeverity.Error)
                {
                    errors.Add(issue);
                }
                else
                {
                    warnings.Add(issue);
                }
            }
            // The read-only wrappers sit over lists that only this constructor holds, so the
            // report's contents are fixed once construction ends.
            _issues = copy.AsReadOnly();
            _errors = errors.AsReadOnly();
            _warnings = warnings.AsReadOnly();
        }

        private readonly ReadOnlyCollection<BossValidationIssue> _issues;
        private readonly ReadOnlyCollection<BossValidationIssue> _errors;
        private readonly ReadOnlyCollection<BossValidationIssue> _warnings;

        public IReadOnlyList<BossValidationIssue> Issues => _issues;
        public IReadOnlyList<BossValidationIssue> Errors => _errors;
        public IReadOnlyList<BossValidationIssue> Warnings => _warnings;
        /// <summary>
        /// A report holding only warnings, or no issues at all, is valid.
        /// </summary>
        public bool IsValid => _errors.Count == 0;
    }
}
