/*
 * Contract for validating and applying confetti, refreshing it from a server asynchronously,
 * checking or relocking groups, and exposing the unlock user.
 */
using System.Threading.Tasks;

namespace FastFAR.Core.Unlock
{
    public interface IUnlockService
    {
        bool IsValidConfetti(string confetti);
        void ProcessConfetti(string confettiContainer);
        Task UpdateConfettiFromServerAsync();
        bool IsGroupUnlocked(string groupAbbreviation);
        void Relock();
        UnlockUser User { get; }
    }
}
