/*
 * Contract for saving and loading a single confetti string.
 */
namespace FastFAR.Core.Unlock
{
    public interface IConfettiRepository
    {
        void Save(string confetti);
        string Load();
    }
}
