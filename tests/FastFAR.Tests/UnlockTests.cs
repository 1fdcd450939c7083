/*
 * Runs UnlockService over an in-memory confetti store: with nothing stored the group stays locked
 * and the user email is empty, and a code that IsValidConfetti rejects is neither saved by
 * ProcessConfetti nor unlocks the group. The store keeps the last saved value in a public field so
 * the test can read what was written.
 */
using FastFAR.Core.Unlock;
using FastFAR.Core.Utility;
using Xunit;

namespace FastFAR.Tests
{
    public class UnlockTests
    {
        private class MemoryConfettiRepository : IConfettiRepository
        {
            public string Stored = string.Empty;

            public void Save(string confetti) => Stored = confetti;

            public string Load() => Stored;
        }

        [Fact]
        public void StaysLockedOnAnEmptyStoreAndRefusesAnInvalidConfetti()
        {
            var store = new MemoryConfettiRepository();
            var unlock = new UnlockService(store);
            Assert.False(unlock.IsGroupUnlocked(Constants.GroupAbbreviation));
            Assert.Equal(string.Empty, unlock.User.Email);

            const string keycode = "FFF-1234-5678";
            Assert.False(unlock.IsValidConfetti(keycode));
            unlock.ProcessConfetti(keycode);
            Assert.Equal(string.Empty, store.Stored);
            Assert.False(unlock.IsGroupUnlocked(Constants.GroupAbbreviation));
        }
    }
}
