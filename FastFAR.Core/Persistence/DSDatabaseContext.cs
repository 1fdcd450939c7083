/*
 * Hands out a fresh DSDatabaseInstance on each access, keyed by context name; Default uses the
 * name "_DEFAULT_".
 */
namespace FastFAR.Core.Persistence
{
    public class DSDatabaseContext
    {
        public DSPersistence.DSDatabaseInstance Default
        {
            get { return this["_DEFAULT_"]; }
        }

        public DSPersistence.DSDatabaseInstance this[string contextName]
        {
            get { return new DSPersistence.DSDatabaseInstance(contextName); }
        }
    }
}
