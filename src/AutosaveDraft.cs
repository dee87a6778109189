/*
 * Tracks one player's local copy of a board against the host's copy and decides when to send it.
 * Changed marks new edits, ShouldSubmit and BeginSubmit gate and start a send, and Acknowledge or
 * CheckTimeout finish it. Observe takes host updates only while nothing local is outstanding.
 * Baseline holds the host pixels the draft was last synced to, so a merge can tell which pixels
 * the player changed.
 */
namespace ValheimWhiteboard
{
    public sealed class AutosaveDraft
    {
        public AutosaveDraft(byte[] pixels, int revision)
        {
            // Both arrays are separate copies, so later edits to the caller's array or to Pixels
            // leave the baseline untouched.
            Pixels = (byte[])pixels.Clone();
            Baseline = (byte[])pixels.Clone(); Revision = revision;
        }

        public byte[] Pixels;
        public byte[] Baseline;
        public int Revision;
        public int Failures;
        public bool Pending;
        public bool Dirty;
        public bool Closing;
        public float SubmittedAt;
        public float ChangedAt;
        byte[] submitted;
        /// <summary>
        /// generation counts edits and submittedGeneration records it at send time, so edits made
        /// while a save is in flight keep the draft dirty after the reply.
        /// </summary>
        int generation;
        int submittedGeneration;

        public void Changed(float now)
        {
            Dirty = true;
            generation++;
            Failures = 0;
            ChangedAt = now;
        }

        public bool ShouldSubmit(float now, bool drawing)
        {
            // Sends at most once every 0.1 seconds after the last submission unless closing; three
            // failures in a row stop retries until the next edit resets Failures.
            return !Pending && Dirty && Failures < 3 && (Closing || now - SubmittedAt >= 0.1f);
        }

        public bool BeginSubmit(byte[] latest, int revision, float now)
        {
            if (Pending || !Dirty) return false;
            // Local edits are laid over the host's latest copy, so strokes other players made
            // since the last sync survive.
            Pixels = BoardData.MergeDraft(latest, Baseline, Pixels);
            Baseline = (byte[])latest.Clone();
            Revision = revision;
            submitted = (byte[])Pixels.Clone();
            submittedGeneration = generation;
            Pending = true;
            SubmittedAt = now;
            return true;
        }

        public bool Observe(byte[] latest, int revision)
        {
            // Host copies are ignored while edits are unsent or unacknowledged, or when their
            // revision is not newer, so an older snapshot never overwrites the draft.
            if (Dirty || Pending || revision <= Revision) return false;
            Pixels = (byte[])latest.Clone();
            Baseline = (byte[])latest.Clone();
            Revision = revision;
            return true;
        }

        public bool RequestClose()
        {
            // Returns true when the board can close now; otherwise it marks closing, so the next
            // send skips the 0.1-second wait and Acknowledge reports true once everything is
            // saved.
            if (!Dirty && !Pending) return true;
            Closing = true;
            Failures = 0;
            return false;
        }

        public bool Acknowledge(bool accepted, int revision, float now)
        {
            if (!Pending) return false;
            Pending = false;
            if (accepted) {
                Revision = revision;
                Baseline = submitted;
                // If Changed ran after BeginSubmit, the counters differ and the draft stays dirty:
                // generation 5 was submitted, a new edit makes it 6, so Dirty stays true.
                Dirty = generation != submittedGeneration;
                Failures = 0;
                return Closing && !Dirty;
            }
            // A refusal counts a failure, cancels closing and moves ChangedAt to now.
            Failures++;
            Closing = false;
            ChangedAt = now;
            return false;
        }

        public bool CheckTimeout(float now)
        {
            if (!Pending || now - SubmittedAt <= 10f) return false;
            Pending = false;
            Closing = false;
            // A reply missing for over ten seconds sets Failures to 3, which blocks ShouldSubmit
            // until another edit.
            Failures = 3;
            return true;
        }
    }
}
