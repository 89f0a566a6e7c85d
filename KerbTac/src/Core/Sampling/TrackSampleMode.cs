/*
 * Track sampling levels; None is the zero default, meaning untracked.
 */
namespace KerbTac.Core.Sampling {
    public enum TrackSampleMode {
        None,
        Full,
        Position,
        Static
    }
}
