/*
 * Flags an actor as transient when it has a missile module but no fire control.
 */
namespace KerbTac
{
    public static class ActorClassifier
    {
        public static bool IsTransientActor(bool hasMissileModule, bool hasFireControl)
        {
            return hasMissileModule && !hasFireControl;
        }
    }
}
