/*
 * Supplies the update service configuration, always the disabled one.
 */
namespace Lorvidex.Updates {
internal static class UpdateReleaseChannel {
    internal static UpdateServiceConfiguration Configuration() { return UpdateServiceConfiguration.Disabled(); }
}
}
