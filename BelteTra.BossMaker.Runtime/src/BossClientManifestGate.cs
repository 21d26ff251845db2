/*
 * Gates what a joining client may receive and use, based on one manifest digest per session.
 * StartSession arms the gate with the expected digest. ApplyVerdict then either accepts the
 * session or rejects it. CanReceive and CanUse report what is allowed from those flags and the
 * caller's transport state. A rejection stays in force until StopSession or a new StartSession
 * clears it. UpdateAcceptedDigest only replaces the digest once the session has been accepted.
 */
using System;

namespace BelteTra.BossMaker.Runtime
{
    // Keeps a fresh client from mutating after manifest mismatch or disconnect, and re-arms only when
    // a new join negotiation or the host's authenticated session-setting client delivery starts.
    internal sealed class BossClientManifestGate
    {
        private bool _sessionActive;
        private bool _accepted;
        private bool _rejected;
        private string _expectedDigest = string.Empty;

        internal void StartSession(string expectedDigest)
        {
            // Resetting first clears any earlier accept or reject. If the digest is then found
            // blank, the gate stays stopped, because the throw comes after the reset.
            StopSession();
            if (string.IsNullOrWhiteSpace(expectedDigest))
            {
                throw new ArgumentException(
                    "A frozen manifest digest is required.", nameof(expectedDigest));
            }
            _expectedDigest = expectedDigest;
            _sessionActive = true;
        }

        internal void StopSession()
        {
            _sessionActive = false;
            _accepted = false;
            _rejected = false;
            _expectedDigest = string.Empty;
        }

        internal void Reject()
        {
            _accepted = false;
            _rejected = true;
        }

        internal bool CanReceive(BossWireMessageKind kind,
            bool transportStarted, bool clientAuthenticated, bool serverStarted)
        {
            // A rejected session refuses every message kind. Only StopSession or StartSession lift
            // the rejection.
            if (!_sessionActive || _rejected || !transportStarted)
            {
                return false;
            }
            switch (kind)
            {
                // The verdict and the settings offer are allowed before the client authenticates.
                // Every other kind also needs authentication and no locally started server.
                case BossWireMessageKind.ManifestVerdict:
                case BossWireMessageKind.SessionSettingsOffer:
                    return true;
                default:
                    return clientAuthenticated && !serverStarted;
            }
        }

        internal bool CanUse(bool clientAuthenticated)
        {
            return _sessionActive && !_rejected && _accepted && clientAuthenticated;
        }

        internal void UpdateAcceptedDigest(string digest)
        {
            if (!_sessionActive || !_accepted || _rejected || string.IsNullOrWhiteSpace(digest))
            {
                throw new InvalidOperationException(
                    "Live settings require an accepted active connection.");
            }
            _expectedDigest = digest;
        }

        internal bool ApplyVerdict(BossManifestVerdict verdict)
        {
            if (!_sessionActive || _rejected)
            {
                throw new InvalidOperationException(
                    "There is no active manifest negotiation for this client session.");
            }
            // A null verdict rejects the gate before throwing, so later CanReceive and CanUse
            // calls return false.
            if (verdict == null)
            {
                Reject();
                throw new ArgumentNullException(nameof(verdict));
            }
            if (!verdict.Compatible)
            {
                Reject();
                return false;
            }
            // A compatible verdict is only accepted if the difference code is None and both
            // digests match the expected one ordinally. Otherwise the session is rejected.
            if (verdict.Code != BossManifestDifferenceCode.None ||
                !string.Equals(verdict.ServerDigest, _expectedDigest, StringComparison.Ordinal) ||
                !string.Equals(verdict.ClientDigest, _expectedDigest, StringComparison.Ordinal))
            {
                Reject();
                throw new InvalidOperationException(
                    "The server accepted a manifest digest different from the local runtime manifest.");
            }
            _accepted = true;
            return true;
        }
    }
}
